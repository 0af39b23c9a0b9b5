/*
 * Puts the reading of environment variables behind an interface, so the builder can be given a
 * fixed set.
 */
using System.Collections;

namespace Mindscape.SyroRia.Common.Configuration
{
    public interface IEnvironment
    {
        IDictionary GetEnvironmentVariables();
    }
}
