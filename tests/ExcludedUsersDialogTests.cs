/*
 * Drives the Add Excluded Users dialog through its private controls, reached by reflection through
 * Private, against the directory at Paths.Ldap. ShowDialog and Search are the shared steps: open
 * the form with fresh prefs, then fill the search-by box and the text box and click Search.
 * RunProgram instead starts the whole program through its entry point and acts on the dialog from
 * a timer tick. The last test uses RunProgram to check prefs.xml in the tests folder: Cancel must
 * leave the file unchanged, and Save must append the added user.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AdsLib;
using ExchangeMWI_Configurations;
using RenroVia;
using Xunit;
using static ExchangeMWI.Tests.AdsPaths;

namespace ExchangeMWI.Tests
{
    /// <summary>The Add Excluded Users dialog against the directory stand-in (needs an X display).</summary>
    public class ExcludedUsersDialogTests
    {
        /// <summary>
        /// Shows the form without a modal loop. Application.DoEvents then lets it handle its
        /// pending messages before the test reads its controls.
        /// </summary>
        static frmAddExcludedUser ShowDialog()
        {
            Prefs prefs = new Prefs { Domain = Paths.Ldap };
            frmAddExcludedUser form = new frmAddExcludedUser(ref prefs);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Leaves the search results in tvUserResults, so the returned tree already holds the
        /// matches once PerformClick returns.
        /// </summary>
        static TreeView Search(frmAddExcludedUser form, string searchBy, string text)
        {
            Private.Field<ComboBox>(form, "cbSearchBy").Text = searchBy;
            Private.Field<TextBox>(form, "textBox1").Text = text;
            Private.Field<Button>(form, "btnSearch").PerformClick();
            return Private.Field<TreeView>(form, "tvUserResults");
        }

        [Fact]
        public void SearchByLastNameListsTheMatchingUMUsers()
        {
            using (frmAddExcludedUser form = ShowDialog())
            {
                TreeView results = Search(form, "Last Name", "C");
                // Single() makes the test fail if "C" matches anything besides Carol Cole, as well
                // as when it matches nothing.
                TreeNode carol = results.Nodes.Cast<TreeNode>().Single();
                Assert.Equal("Carol Cole", carol.Text);
                Assert.Equal("ldap://127.0.0.1:3389/cn=Carol Cole,dc=example,dc=local", carol.Tag);
                // OrderBy is stable and false sorts before true, so the child texts come out as
                // the address entries in the dialog's own order, then the EUM entry, then the ldap
                // path. Only the relative order of the SMTP and Primary email lines still depends
                // on the dialog.
                Assert.Equal(new[] { "SMTP:carol@example.local", "Primary email: carol@example.local", "EUM:1004;phone-context=dialplan.example.local", (string)carol.Tag },
                    carol.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t.StartsWith("ldap")).ThenBy(t => t.StartsWith("EUM")));
                Assert.Equal("User results: 1", Private.Field<Label>(form, "lblResults").Text);
            }
        }

        [Fact]
        public void SearchByDisplayNameListsTheUMUsers()
        {
            using (frmAddExcludedUser form = ShowDialog())
            {
                // An empty text searched by Display Name lists every UM user. Sorting by name
                // makes the check independent of the directory's return order.
                TreeView results = Search(form, "Display Name", "");
                Assert.Equal(new[] { "Alice Archer", "Bob Baker", "Carol Cole", "Erin Ellis", "Frank Ford", "Grace Green" },
                    results.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(n => n));
                Assert.Equal("User results: 6", Private.Field<Label>(form, "lblResults").Text);
            }
        }

        [Fact]
        public void AddUserCopiesItOnceAndRemoveUserTakesItOut()
        {
            using (frmAddExcludedUser form = ShowDialog())
            {
                // The same search is used later by RunProgram, so Alice is always the one added.
                TreeView results = Search(form, "Last Name", "Archer");
                results.SelectedNode = results.Nodes[0];
                ToolStripMenuItem addUser = Private.Field<ToolStripMenuItem>(form, "addUserToolStripMenuItem");
                addUser.PerformClick();
                Assert.Equal(Alice, form.tvExcludeUsers.Nodes.Cast<TreeNode>().Single().Tag);
                // The excluded copy must carry as many child nodes as the result it was copied
                // from.
                Assert.Equal(results.Nodes[0].Nodes.Count, form.tvExcludeUsers.Nodes[0].Nodes.Count);

                // This is a System.Windows.Forms.Timer, so its Tick runs on this thread, and only
                // while a message loop is pumping. Here that loop is the one the second
                // PerformClick opens for its dialog.
                int messageBoxes = 0;
                using (Timer closeMessageBox = new Timer { Interval = 200 })
                {
                    closeMessageBox.Tick += (s, e) =>
                    {
                        // Every open form other than the dialog is counted and closed. Without
                        // this, the second PerformClick would never return.
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                        {
                            messageBoxes++;
                            open.Close();
                        }
                    };
                    closeMessageBox.Start();
                    addUser.PerformClick();
                }
                // Adding the same user again must open exactly one other window and must leave a
                // single node in tvExcludeUsers.
                Assert.Equal(1, messageBoxes);
                Assert.Single(form.tvExcludeUsers.Nodes);

                form.tvExcludeUsers.SelectedNode = form.tvExcludeUsers.Nodes[0];
                Private.Field<ToolStripMenuItem>(form, "removeUserToolStripMenuItem").PerformClick();
                Assert.Empty(form.tvExcludeUsers.Nodes);
            }
        }

        /// <summary>
        /// Runs the program; while its dialog is open, adds Alice to the excluded users and
        /// presses the given button.
        /// </summary>
        static void RunProgram(string button)
        {
            // Written inside the tick and read only after the program's entry point has returned
            // on this thread.
            string[] shownExcluded = null;
            using (Timer user = new Timer { Interval = 300 })
            {
                user.Tick += (s, e) =>
                {
                    frmAddExcludedUser form = Application.OpenForms.OfType<frmAddExcludedUser>().FirstOrDefault();
                    if (form == null) return;
                    // Stopping first keeps later ticks from acting on the same dialog again while
                    // it stays open.
                    user.Stop();
                    shownExcluded = form.tvExcludeUsers.Nodes.Cast<TreeNode>().Select(n => n.Text + ":" + n.Tag).ToArray();
                    TreeView results = Search(form, "Last Name", "Archer");
                    results.SelectedNode = results.Nodes[0];
                    Private.Field<ToolStripMenuItem>(form, "addUserToolStripMenuItem").PerformClick();
                    Private.Field<Button>(form, button).PerformClick();
                };
                user.Start();
                // Runs the program's Main synchronously. Its message loop fires the timer's ticks,
                // and the call returns once the button pressed in the tick ends the program.
                typeof(frmAddExcludedUser).Assembly.EntryPoint.Invoke(null, null);
            }
            // The dialog must open with the prefs saved beforehand, so the program reads the
            // prefs.xml the test wrote.
            Assert.Equal(new[] { "Bob Baker:" + Bob }, shownExcluded);
        }

        [Fact]
        public void CloseSavesTheExcludedUsersAndCancelKeepsThePrefs()
        {
            Prefs prefs = new Prefs { Domain = Paths.Ldap };
            prefs.excludedUsers.Add(new ObjectInfo { Name = "Bob Baker", AdsPath = Bob });
            // SavePrefs writes Paths.Tests/prefs.xml, which is the file read back and compared
            // below.
            Assert.True(prefs.SavePrefs());
            string file = Path.Combine(Paths.Tests, "prefs.xml");
            try
            {
                string before = File.ReadAllText(file);
                RunProgram("BtnCancel");
                // Cancel after an add must leave the file byte for byte unchanged.
                Assert.Equal(before, File.ReadAllText(file));

                // Bob was still the only excluded user when this run opened, which the check
                // inside RunProgram confirms. Save must keep him first and append Alice.
                RunProgram("btnSave");
                Prefs saved;
                Assert.True(Prefs.LoadPrefs(out saved));
                Assert.Equal(new[] { "Bob Baker:" + Bob, "Alice Archer:" + Alice }, saved.excludedUsers.Select(u => u.Name + ":" + u.AdsPath));
            }
            finally
            {
                // Removes the saved prefs even when an assertion fails, so no other test loads
                // them.
                File.Delete(file);
            }
        }
    }
}
