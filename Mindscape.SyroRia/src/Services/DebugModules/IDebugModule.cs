/*
 * Pairs a Handles test on a URI with Handle, which returns a string for that URI and a
 * DebugContext.
 */
using System;

namespace Mindscape.SyroRia.Services.DebugModules
{
    public interface IDebugModule
    {
        bool Handles(Uri uri);
        string Handle(Uri uri, DebugContext context);
    }
}
