/*
 * Stores ProfiledMethodInfo entries, looks one up by integer function id, and returns all stored
 * entries as a list.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Trace.Cache
{
    public interface IMethodInfoCache
    {
        void Add(ProfiledMethodInfo info);
        ProfiledMethodInfo GetById(int functionId);
        List<ProfiledMethodInfo> GetAll();
    }
}
