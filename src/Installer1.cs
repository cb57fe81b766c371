/*
 * Registers a 64-bit Excel XLL add-in for the current user when the setup package commits. Commit
 * lists the Office version subkeys under HKCU. For each one whose name contains ".0",
 * WriteRegistry adds an OPEN-style value under that version's Excel\Options key that points at the
 * add-in file, unless some OPEN value already names it. Any exception is shown in a message box
 * and does not propagate.
 */
using System;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace RegisterAddin
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class Installer1 : System.Configuration.Install.Installer
    {

        public Installer1()
            : base()
        {

            //This call is required by the Component Designer.
            InitializeComponent();

        }

        public override void Commit(System.Collections.IDictionary savedState)
        {

            base.Commit(savedState);
            try
            {
                var regkeys = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\");
                var regnames = regkeys.GetSubKeyNames();
                regkeys.Close();
                foreach (var office in regnames)
                {
                    // Keeps version-style subkey names such as "16.0" and skips the other subkeys
                    // under Office.
                    if (office.Contains(".0"))
                        WriteRegistry(office);
                }
            }
            catch (Exception ex)
            {
                // Catching here means a registry failure shows its message but does not throw out
                // of Commit.
                Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly);
            }
        }

        private void WriteRegistry(string ExcelVersion)
        {
            var regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + ExcelVersion + "\\Excel\\Options");
            if (regKey is not null)
            {
                // Excel reads add-ins from values named OPEN, OPEN1, OPEN2 and so on. Slot 0 maps
                // to the bare name OPEN.
                int slot = 0;
                string slotnum = slot.ToString();
                string ok = "no";
                string progfiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Turns, for example, C:\Program Files (x86) into C:\Program Files, so the path
                // points at the 64-bit folder even from a 32-bit process.
                progfiles = progfiles.Replace(" (x86)", "");
                if (slot == 0)
                    slotnum = "";
                do
                {
                    foreach (string name in regKey.GetValueNames())
                    {
                        // Each pass rescans all values, ignoring case. If any OPEN value already
                        // names the add-in, nothing is written, so repeated installs do not add a
                        // second entry.
                        if (name.StartsWith("OPEN") && regKey.GetValue(name).ToString().ToLower().Contains("the analyser"))
                        {
                            regKey.Close();
                            return;
                        }
                    }

                    // A slot counts as free when the value is missing, which returns the default
                    // "", or when it is an empty string. The comparison is binary.
                    if (Operators.CompareString(regKey.GetValue("OPEN" + slotnum, "").ToString(), "", false) == 0)
                    {
                        // regKey was opened read-only, so a separate writable handle to the same
                        // key is used for SetValue.
                        var newKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Office\" + ExcelVersion + "\\Excel\\Options");
                        newKey.SetValue("OPEN" + slotnum, "\"" + progfiles + "\\The Analyser\\Excel AddIns\\The Analyser-AddIn64-packed.xll\"");
                        newKey.Close();
                        ok = "yes";
                    }

                    slot = slot + 1;
                    slotnum = slot.ToString();
                }
                while (ok != "yes");
                regKey.Close();
            }
        }
    }
}
