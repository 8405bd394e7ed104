/*
 * Fixed texts for project file warnings and refusals. The OutdatedFileWasOpenedFormatString and
 * ProjectFilesNoDeleteRootAccessStringFormat strings each take one {0} argument for string.Format.
 */
namespace Welletec.Pilot.ProjectionsRepository.Properties
{
    internal static class Resources
    {
        internal static string ProjectFilesWarnigTitle => "Project files";

        /// <summary>
        /// The {0} argument is the name of the opened file.
        /// </summary>
        internal static string OutdatedFileWasOpenedFormatString => "A newer version of '{0}' is in the storage. Your changes to this copy may be lost.";

        internal static string ProjectFilesNoCreateRootAccessStringFormat => "Files and folders can only be created inside a project.";

        internal static string ProjectFilesNoCreateECMAccessString => "Documents of this project are created in the client, not on the drive.";

        internal static string NoAccessToPerformAction => "You have no access to perform this action.";

        /// <summary>
        /// The {0} argument is the name of the project that was refused deletion.
        /// </summary>
        internal static string ProjectFilesNoDeleteRootAccessStringFormat => "'{0}' cannot be deleted: projects are removed in the client.";
    }
}
