/*
 * Reads one value from the Property table of an MSI database through the Windows Installer
 * automation interface.
 */
using WindowsInstaller;

namespace Intel.SCS.ACIWizard.Model
{
    partial class WindowsInstaller
    {
        /// <summary>
        /// The property name is bound to the query's ? parameter. Null is returned when no row
        /// matches.
        /// </summary>
        private static string GetProperty(Database database, string property)
        {
            global::WindowsInstaller.View view = database.OpenView("SELECT `Value` FROM `Property` WHERE `Property` = ?");
            Record param = new global::WindowsInstaller.Installer().CreateRecord(1);
            param.set_StringData(1, property);
            view.Execute(param);
            Record record = view.Fetch();
            view.Close();
            return record == null ? null : record.get_StringData(1);
        }
    }
}
