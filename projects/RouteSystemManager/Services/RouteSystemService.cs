/*
 * Holds the process-wide current route system and runs the operations that use it. AssignType must
 * run first to set CurrentSystem, because InitializeSystem and AssignConsist read it without a
 * null check. AssignConsist chooses a fixed consist for each listed train type, or takes the
 * caller's choice for R142 and R46. SaveProgramToFiles writes a program's .pdat XML and its
 * rendered .animated file into the consist's folder, both named by the program's display code.
 */
using GalriRo.Helpers;
using GalriRo.Models;
using RouteSystemManager.Models;
using RouteSystemManager.Services;
using System;
using System.IO;
using System.Windows.Forms;

namespace RouteSystemManager.Services
{
    
    public static class RouteSystemService
    {
        
        /// <summary>
        /// Starts as null, and only AssignType changes it; passing null to AssignType leaves the
        /// earlier value in place.
        /// </summary>
        public static RouteSystem CurrentSystem { get; private set; } = null;

        // Init system (show "i did something!" popup)
        public static void InitializeSystem ()
        {
            CurrentSystem.Initialize();
            MessageBox.Show($"Route System Initialized: {EnumDisplayHelper.GetEnumDescription(typeof(DivisionType), CurrentSystem.Division)} {CurrentSystem.Name}");
        }

        // Assign consist to system
        public static void AssignConsist (ConsistType consist)
        {
            // The consist argument is used only for R142 and R46. Every other listed type gets a
            // fixed consist, and unlisted types show a message and keep their previous
            // ActiveConsist.
            switch (CurrentSystem.Name)
            {

                case TrainType.R42:
                    CurrentSystem.ActiveConsist = ConsistType.R42_10;

                    break;
                case TrainType.R44:
                    CurrentSystem.ActiveConsist = ConsistType.R44_8;

                    break;
                case TrainType.R142:
                case TrainType.R46:
                    CurrentSystem.ActiveConsist = consist;

                    break;
                case TrainType.R68:
                    CurrentSystem.ActiveConsist = ConsistType.R68_10;

                    break;
                case TrainType.R62A:
                    CurrentSystem.ActiveConsist = ConsistType.R62A_8;

                    break;
                case TrainType.R68A:
                    CurrentSystem.ActiveConsist = ConsistType.R68A_8;

                    break;
                case TrainType.R32:
                    CurrentSystem.ActiveConsist = ConsistType.R32_5;

                    break;
                case TrainType.R40:
                    CurrentSystem.ActiveConsist = ConsistType.R40_10;

                    break;
                // R32only maps to the same consist as R32.
                case TrainType.R32only:
                    CurrentSystem.ActiveConsist = ConsistType.R32_5;
                    break;
                default:
                    MessageBox.Show("No consist assignment logic defined for this train type.");
                    break;
            }
        }

        public static void AssignType (RouteSystem system)
        {
            // Handle if no train type is selected
            if (system == null)
            {
                MessageBox.Show("This train does not support a manageable route system.");
                return;
            }
            CurrentSystem = system;
        }
        
        public static void SaveProgramToFiles (ProgramData program)
        {
            // The folder is created when missing, before any paths are built, so both saves below
            // have somewhere to write.
            string folder = PathHelper.GetFolderForConsist(program.Consist);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Both files share the display code as their base name, for example 4D001.pdat and
            // 4D001.animated; when CurrentSystem is null the line and direction parts become
            // "Unknown".
            string displayCode = ProgramMetadataService.GenerateDisplayCode(program);
            string programFile = Path.Combine(folder, $"{displayCode}.pdat");
            string animatedFile = Path.Combine(folder, $"{displayCode}.animated");

            try
            {
                // Save the program XML
                program.Path = programFile;
                // Path is set before the XML save, and if that save throws the animated file is
                // not written. Any failure is only shown in a message box and never rethrown to
                // the caller.
                XmlProgramService.SaveToFile(program);

                // Save the animated file
                Program converted = ProgramConverter.ConvertProgramDataToProgram(program);
                TemplateRenderer.SaveAnimatedFile(converted, folder, Path.GetFileName(animatedFile));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save the program files:\n" + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
