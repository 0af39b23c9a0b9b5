/*
 * Names a profiled function by id, class and method, caching the combined FullName.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class ProfiledMethodInfo
    {
        private string _className;

        public int FunctionId { get; set; }

        public string ClassName
        {
            get { return _className; }
            set
            {
                // Clearing the cache here and in MethodName keeps FullName in step with later
                // edits.
                _className = value;
                _fullName = null;
            }
        }

        private string _methodName;
        public string MethodName
        {
            get { return _methodName; }
            set
            {
                _methodName = value;
                _fullName = null;
            }
        }
        
        private string _fullName;
        public string FullName
        {
            // Built on first read and reused, e.g. "Orders" and "Save" give "Orders::Save"; a null
            // part adds nothing.
            get { return _fullName ?? (_fullName = ClassName + "::" + MethodName); }
        }

        public MethodCallSource? Source { get; set; }
    }
}
