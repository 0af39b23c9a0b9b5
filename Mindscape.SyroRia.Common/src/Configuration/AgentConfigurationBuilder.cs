/*
 * Merges agent settings from several sources into one NameValueCollection in call order, so a key
 * set by a later call replaces the value from an earlier one. Each Add method returns the same
 * builder so calls can be chained. Build passes the merged collection and the separately held API
 * key to AgentConfiguration, or to AzureConfiguration if AddAzure was called.
 */
using System;
using System.Collections.Specialized;
using Mindscape.SyroRia.Common.Configuration.Overrides;

namespace Mindscape.SyroRia.Common.Configuration
{
    public class AgentConfigurationBuilder
    {
        private readonly IEnvironment _environment;
        private readonly NameValueCollection _configuration = new NameValueCollection();
        private string _apiKey;
        private bool _isAzure;

        public AgentConfigurationBuilder(IEnvironment environment)
        {
            _environment = environment;
        }

        public AgentConfigurationBuilder AddSettings(NameValueCollection settings)
        {
            foreach (string key in settings.Keys)
            {
                // Assigning through the indexer replaces any earlier value. NameValueCollection
                // compares keys case-insensitively by default, so LOGLEVEL overrides LogLevel.
                _configuration[key] = settings[key];
            }

            return this;
        }

        /// <summary>
        /// A variable that matches a prefix has the prefix removed and becomes a setting. For
        /// example, Elrolix_LogLevel sets LogLevel. StartsWith is culture-sensitive and
        /// case-sensitive. If a name matches more than one prefix, the last matching prefix wins.
        /// </summary>
        public AgentConfigurationBuilder AddEnvironmentVariables(params string[] environmentVariablePrefixes)
        {
            var environmentVariables = _environment.GetEnvironmentVariables();

            foreach (string environmentVariableName in environmentVariables.Keys)
            {
                for (int i = 0; i < environmentVariablePrefixes.Length; ++i)
                {
                    if (environmentVariableName.StartsWith(environmentVariablePrefixes[i]))
                    {
                        string configName = environmentVariableName.Substring(environmentVariablePrefixes[i].Length);
                        // A null variable value is stored as an empty string, not skipped.
                        _configuration[configName] = (environmentVariables[environmentVariableName] ?? "").ToString();
                    }
                }
            }

            return this;
        }

        public AgentConfigurationBuilder AddAzure()
        {
            // The Azure defaults are merged at this point in the order, so settings added before
            // are overwritten and settings added after win.
            _isAzure = true;
            return AddSettings(AzureOverride.GetSettings());
        }

        public AgentConfigurationBuilder AddApiKey(string apiKey)
        {
            // The key is kept apart from the collection, and a second call replaces the first.
            _apiKey = apiKey;
            return this;
        }

        public AgentConfiguration Build()
        {
            if (!_isAzure)
                return new AgentConfiguration(_configuration, _apiKey);

            return new AzureConfiguration(_configuration, _apiKey);
        }
    }
}
