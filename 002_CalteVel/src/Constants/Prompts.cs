using System;
using System.Reflection;

namespace CalteVel.Constants
{
    public static class Prompts
    {
        /// <summary>Followed by the document's title.</summary>
        public const string DataImported = "Specification data has been imported into ";
        public const string NoFamiliesWithURL = "No families from the library were found in this model.";
    }

    public static class ApplicationVersionId
    {
        /// <summary>
        /// This client's version, sent to the site as ClientAppVersionId.
        /// </summary>
        public static Version GetApplicationVersionId()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
