/*
 * Extension method that lets an AgentResources value be written as value.Translate(). It passes
 * the error-code flag and format arguments to the resource pool manager and returns its
 * Lazy<string>.
 */
using System;
using ZENMETRA.Common.Localization.ResourcePool;

namespace ZENMETRA.Services.Agent.Resource
{
    public static class Translator
    {
        #region [ Nlanguage Translator ]

        public static Lazy<string> Translate(this AgentResources lang, bool showErrCodeIfExists = true,
            params object[] args
            )
        {
            return NLanguageResourcePoolManager.TranslateLazy(lang, showErrCodeIfExists, args);
        }

        #endregion
    }
}
