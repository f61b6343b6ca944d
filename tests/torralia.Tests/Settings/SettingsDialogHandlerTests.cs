using System;
using System.Linq;
using System.Windows.Forms;
using torralia.core;
using torralia.core.configuration;
using Xunit;
using static torralia.Tests.Settings.SettingsDialogTests;

namespace torralia.Tests.Settings
{
    // The settings dialog's lists and handlers, reached as its buttons reach them.
    [Collection("Outlook stand-in")]
    public class SettingsDialogHandlerTests
    {
        // Runs show while a timer does each step in turn (a tick does not nest in Mono: a step that
        // waits posts its work), the way a user answers the windows that open; true for each step
        // whose window was there.
        private static bool[] Steps(Action show, params Func<bool>[] steps)
        {
            bool[] done = new bool[steps.Length];
            int next = 0;
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += delegate { if (next < steps.Length) { int i = next++; done[i] = steps[i](); } };
            timer.Start();
            try { show(); }
            finally { timer.Stop(); }
            return done;
        }

        private static bool CloseMessage(Form owner)
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.Modal && f.Visible);
            box?.Close();
            return box != null;
        }

        // Reading the settings again (Restore, Reset) shows each mapping once; Verify with a custom
        // proxy and no host shows the error; a mapping dialog's OK before sign-in keeps it open.
        [Fact]
        public void ListsShowEachMappingOnce_VerifyShowsTheError_MappingOKWaitsForSignIn()
        {
            UserSettings settings = new UserSettings();
            settings.TaskCalDavMapping.Add(new TaskFeedMapping { FeedName = "dav" });
            settings.NotesMappingsSimplenote.Add(new NotesFeedMapping { FeedName = "sn" });
            settings.TaskMappingsToDo.Add(new TaskFeedMapping { FeedName = "todo" });
            frmSettingsEx form = new frmSettingsEx(ref settings, null);
            form.Show();
            try
            {
                Call(form, "UpdateData", false);
                foreach (string list in new[] { "taskFeedListDav", "notesFeedListSimplenote", "taskFeedListToDo" })
                    Assert.Single(Field<ListView>(form, list).Items);

                Field<RadioButton>(form, "cbxUseProxy").Checked = true;
                Field<TextBox>(form, "txtProxyHost").Text = "";
                Assert.Equal(new[] { true }, Steps(() => Click(form, "OnVerifyProxySettings", "button9"), () => CloseMessage(form)));
            }
            finally
            {
                form.Close();
            }

            var mapping = new frmTaskTodoistFeedMapping(null, null, new UserSettings());
            Button ok = (Button)mapping.AcceptButton;
            Assert.Equal(new[] { false, true, true }, Steps(() => mapping.ShowDialog(),
                () => { mapping.BeginInvoke(new Action(ok.PerformClick)); return false; }, () => CloseMessage(mapping), () => { bool open = mapping.Visible; mapping.Close(); return open; }));
        }

        // The add-in's settings dialog is modeless: a sync that starts meanwhile reads the settings
        // again, and OK still saves what the user edited.
        [Fact]
        public void AddinSettingsOKSavesTheEdits_AfterASyncStartedMeanwhile()
        {
            using (var outlook = new OutlookUser(addin: true))
            {
                outlook.Connect.DoSettings();
                frmSettingsEx form = Field<frmSettingsEx>(outlook.Connect, "m_frmSettings");
                Field<CheckBox>(form, "cbSyncOnStartup").Checked = true;
                outlook.Connect.InitApp();
                Click(form, "OnOK", "button6");
                Assert.True(outlook.Settings.SYNC_ONSTARTUP);
            }
        }
    }
}
