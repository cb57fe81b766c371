/*
 * Checks that an add-in registration job, run either as a program through Module1.Main or as an
 * installer through Install then Commit, writes the quoted path of the add-in into Excel option
 * keys under the current user's Office registry tree. Each test builds a registry layout, runs the
 * job through Shown on an STA thread, collects the texts of the message boxes it raises, and then
 * reads back which values were written. The constructor and Dispose both delete the Office tree,
 * so each test starts and ends without it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RegisterAddin.Tests
{
    // Each test owns HKCU\SOFTWARE\Microsoft\Office in Mono's registry: it starts without it and
    // leaves none of its keys behind.
    public class JobTests : IDisposable
    {
        const string Office = @"SOFTWARE\Microsoft\Office";

        public JobTests() => Registry.CurrentUser.DeleteSubKeyTree(Office, false);

        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(Office, false);

        static RegistryKey Options(string version) => Registry.CurrentUser.CreateSubKey(Office + "\\" + version + @"\Excel\Options");

        /// <summary>
        /// Builds the expected quoted path from the Program Files folder with " (x86)" removed, so
        /// "C:\Program Files (x86)" becomes "C:\Program Files".
        /// </summary>
        static string AddIn(string file) =>
            "\"" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "") + @"\The Analyser\Excel AddIns\" + file + "\"";

        // Runs a job on an STA thread as its host would, closes each message box it shows and
        // returns their texts.
        static List<string> Shown(Action job)
        {
            var shown = new List<string>();
            var closed = new HashSet<Form>();
            Exception error = null;
            var thread = new Thread(() => { try { job(); } catch (Exception ex) { error = ex; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            var deadline = DateTime.Now.AddSeconds(60);
            // Polls every 50 ms while the job runs, checking the deadline on each pass, so a job
            // blocked on a box that is never found fails after 60 seconds instead of hanging.
            while (!thread.Join(50))
            {
                Assert.True(DateTime.Now < deadline, "the job did not return");
                var open = new List<Form>();
                // The job's thread may change the list while it is copied; the next pass copies it again.
                try { open = Application.OpenForms.Cast<Form>().ToList(); } catch (InvalidOperationException) { }
                // closed.Add reports each form only once, since a box already sent Close may still
                // be listed on the next pass; BeginInvoke needs the form's handle to exist.
                foreach (var box in open.Where(f => f.IsHandleCreated && closed.Add(f)))
                {
                    // Mono's message box keeps its text in an internal property, not in a child control.
                    shown.Add((string)box.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    // Close is posted to the job's thread, which owns the box, so the job's modal
                    // call returns and the job carries on.
                    box.BeginInvoke(new Action(box.Close));
                }
            }
            // An exception caught on the job's thread surfaces here as a test failure.
            Assert.Null(error);
            return shown;
        }

        static void Install()
        {
            // Mono's installutil calls Install, then Commit, with one saved state.
            var state = new Hashtable();
            var installer = new Installer1();
            installer.Install(state);
            installer.Commit(state);
        }

        [Fact]
        public void ProgramRegistersAndSaysSo()
        {
            // Creates the whole key chain, so Office holds a 16.0 version with Excel options.
            Options("16.0").Close();
            Assert.Equal(new[] { "Addin Registered" }, Shown(Module1.Main));
            using var key = Options("16.0");
            Assert.Equal(AddIn("The Analyser-AddIn64-packed.xll"), key.GetValue("OPEN"));
        }

        [Fact]
        public void InstallerCommitRegisters()
        {
            Options("16.0").Close();
            // Going through the installer, a successful registration shows no message box.
            Assert.Empty(Shown(Install));
            using var key = Options("16.0");
            Assert.Equal(AddIn("The Analyser-AddIn64-packed.xll"), key.GetValue("OPEN"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SlotsAndVersionsFollowTheRules(bool program)
        {
            // This OPEN value names the add-in's folder in different case, while 15.0 holds an
            // unrelated add-in; Common and 14.0 have no usable Excel options.
            using (var named = Options("16.0"))
                named.SetValue("OPEN", @"""C:\Old\THE ANALYSER\Old.xll""");
            using (var taken = Options("15.0"))
                taken.SetValue("OPEN", @"""C:\Other\Other.xll""");
            Options("Common").Close();
            Registry.CurrentUser.CreateSubKey(Office + @"\14.0\Word").Close();

            Shown(program ? Module1.Main : Install);

            // The matching entry leaves 16.0 with its single OPEN value and no new slot.
            using (var named = Options("16.0"))
                Assert.Equal(new[] { "OPEN" }, named.GetValueNames());
            using (var taken = Options("15.0"))
            {
                Assert.Equal(@"""C:\Other\Other.xll""", taken.GetValue("OPEN"));
                // The taken OPEN is kept and the add-in goes into the next slot, OPEN1.
                Assert.Contains("The Analyser-AddIn64", (string)taken.GetValue("OPEN1"));
            }
            using (var common = Options("Common"))
                Assert.Empty(common.GetValueNames());
            Assert.Null(Registry.CurrentUser.OpenSubKey(Office + @"\14.0\Excel"));
        }

        [Fact]
        public void WithNoOfficeKeyBothJobsShowTheError()
        {
            // OpenSubKey returns null for a missing key, and each job is expected to show the
            // message of the resulting NullReferenceException as its only box.
            var message = Assert.Throws<NullReferenceException>(() => Registry.CurrentUser.OpenSubKey(Office).GetSubKeyNames()).Message;
            Assert.Equal(message, Assert.Single(Shown(Module1.Main)));
            Assert.Equal(message, Assert.Single(Shown(Install)));
        }
    }
}
