/*
 * A Windows Forms dialog that searches Active Directory under the domain from the passed Prefs and
 * builds a list of users to exclude. The Search button clears the results tree and runs one of two
 * LDAP searches, chosen by the combo-box text. Each search result becomes a top-level node whose
 * Tag holds its adspath and whose children list its proxy addresses, primary email lines and
 * adspath. Adding clones the selected node into tvExcludeUsers after a duplicate check by Tag, and
 * removing deletes the selected node. The caller reads tvExcludeUsers and Saved after the form
 * closes.
 */
using System;
using System.Windows.Forms;
using System.DirectoryServices;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text;

namespace ExchangeMWI_Configurations
{
    public class frmAddExcludedUser : Form
    {
        private RenroVia.Prefs prefs;
        private Label label1;
        private ComboBox cbSearchBy;
        private TextBox textBox1;
        private Button btnSearch;
        private SplitContainer splitContainer1;
        private TreeView tvUserResults;
        private Label lblResults;
        private Label label3;
        private Button btnSave;
        private Button BtnCancel;
        private ContextMenuStrip CMuserResults;
        private ToolStripMenuItem addUserToolStripMenuItem;
        private Label label2;
        private ContextMenuStrip CMuserExclude;
        private ToolStripMenuItem removeUserToolStripMenuItem;
        /// <summary>
        /// This tree is public so the caller can read the chosen users after the dialog closes.
        /// </summary>
        public TreeView tvExcludeUsers;
        /// <summary>
        /// Cancel sets this false but leaves tvExcludeUsers as it is, so the caller must check this
        /// flag before using the list.
        /// </summary>
        public bool Saved = false;
        /// <summary>
        /// Owns the two context menus, so Dispose releases them through this container.
        /// </summary>
        private IContainer components = null;
        /// <summary>
        /// Keeps the passed Prefs object. Its Domain value is read on each search, not at
        /// construction.
        /// </summary>
        public frmAddExcludedUser(ref RenroVia.Prefs p)
        {
            InitializeComponent();
            prefs = p;
        }

        /// <summary>
        /// The results tree is emptied first, so a failed or unmatched search leaves it empty.
        /// lblResults is updated only by the two search methods, so an unknown mode keeps the
        /// previous count.
        /// </summary>
        private void btnSearch_Click(object sender, EventArgs e)
        {
            tvUserResults.Nodes.Clear();

            // The mode is chosen by exact combo-box text. Any other typed text makes the search
            // clear the results and do nothing more.
            if (cbSearchBy.Text == "Last Name")
            {
                FindUsersByName();
            }
            else
            {
                if (cbSearchBy.Text == "Display Name")
                { 
                    FindUsersByDisplayName();
                }
            }

        }

        /// <summary>
        /// Same result handling as FindUsersByName; only the filter differs. The text box plays no
        /// part in this filter, so every user who passes the flag test is listed.
        /// </summary>
        private void FindUsersByDisplayName()
        {
            DirectorySearcher dssearch = null;
            SearchResultCollection results = null;
            try
            {
                dssearch = new DirectorySearcher(new DirectoryEntry("LDAP://" + prefs.Domain));

                // The filter below keeps users whose flag is 831 or at most 829. For example, 5
                // and 831 pass, while 830 and 900 do not. Under LDAP rules, a user with no
                // msExchUMEnabledFlags value matches no comparison and is left out.
                dssearch.SearchScope = SearchScope.Subtree;
                // This filter tests different msExchUMEnabledFlags values from the last-name
                // search. The two filters must be kept in step by hand if either rule changes.
                dssearch.Filter = "(&(objectCategory=person)(objectclass=user)(&(!(msExchUMEnabledFlags=830))(|(msExchUMEnabledFlags<=829)(msExchUMEnabledFlags=831))))";

                // adspath is not requested, but DirectorySearcher still returns it in each
                // result's Properties. The node Tag is taken from that value.
                dssearch.PropertiesToLoad.Add("cn");
                dssearch.PropertiesToLoad.Add("proxyAddresses");
                dssearch.PropertiesToLoad.Add("mail");

                results = dssearch.FindAll();

                // Set from the collection count before any node is built, so it shows the server's
                // result count even if building nodes later fails.
                lblResults.Text = "User results: " + results.Count;

                // These are declared outside the result loop, so their values carry into the next
                // result. A result with no cn is shown under the previous result's name.
                string displayName = "";
                string username = "";
                string userEmail = "";

                foreach (SearchResult result in results)
                {
                    ResultPropertyCollection _rpc = result.Properties;

                    // A fresh node is made for each result. Its Tag stays null if the result has
                    // no adspath, and CheckForDup then matches it against any other null-Tag node.
                    TreeNode rpcNode = new TreeNode();

                    foreach (DictionaryEntry _rp in _rpc)
                    {
                        // Keys in ResultPropertyCollection come back lower-cased, so
                        // "proxyaddresses" and "adspath" are compared in lower case. This holds
                        // even though "proxyAddresses" was requested.
                        if ((string)_rp.Key == "cn")
                        {
                            ResultPropertyValueCollection _rpValueCollection = (ResultPropertyValueCollection)_rp.Value;
                            // Only the first cn value is used.
                            displayName = (string)_rpValueCollection[0];
                            _rpValueCollection = null;
                        }
                        else
                        {
                            //get the proxyaddresses
                            if ((string)_rp.Key == "proxyaddresses")
                            {
                                ResultPropertyValueCollection _rpValueCollection = (ResultPropertyValueCollection)_rp.Value;
                                foreach (string v in _rpValueCollection)
                                {
                                    rpcNode.Nodes.Add(v);
                                    // Every proxy address is shown under the node. Only entries
                                    // whose prefix starts with "SMTP" are split at ':'. If the
                                    // split gives anything other than exactly two parts, the
                                    // previous userEmail value is shown again.
                                    if (v.StartsWith("SMTP"))
                                    {
                                        string[] addressParts = v.Split(':');
                                        if (addressParts.Length == 2)
                                        {
                                            userEmail = addressParts[1];
                                        }

                                        rpcNode.Nodes.Add("Primary email: " + userEmail);
                                    }
                                }
                            }
                            else
                            {
                                //get the username from adspath
                                if ((string)_rp.Key == "adspath")
                                {
                                    ResultPropertyValueCollection _rpValueCollection = (ResultPropertyValueCollection)_rp.Value;
                                    // Only the first value is used. It becomes both a visible
                                    // child line and the Tag that duplicate checks compare.
                                    username = (string)_rpValueCollection[0];

                                    rpcNode.Nodes.Add(username);
                                    rpcNode.Tag = username;
                                    _rpValueCollection = null;
                                }
                            }
                        }
                    }
                    // The node text is set only after all properties have been read. The order in
                    // which cn arrives relative to the other keys therefore does not matter.
                    rpcNode.Text = displayName;
                    // The node joins the tree only after it is complete. If an exception is thrown
                    // partway through, the results already added stay visible alongside the error
                    // message.
                    tvUserResults.Nodes.Add(rpcNode);
                }
            }
            catch (Exception ex)
            { MessageBox.Show(ex.Message); }
            finally
            {
                // Both objects are disposed whether the search succeeds or throws. The null checks
                // cover a failure before either object was assigned.
                if (results != null) results.Dispose();
                if (dssearch != null) dssearch.Dispose();
            }

        }

        /// <summary>
        /// Lists only users whose flag is exactly 831 and whose sn begins with the typed text. For
        /// example, typing "Sm" gives the filter fragment "(sn=Sm*)".
        /// </summary>
        private void FindUsersByName()
        {
            DirectorySearcher dssearch = null;
            SearchResultCollection results = null;
            try
            {
                dssearch = new DirectorySearcher(new DirectoryEntry("LDAP://" + prefs.Domain));

                dssearch.SearchScope = SearchScope.Subtree;
                // The trailing "*" is appended after escaping, so the search is a prefix match on
                // sn. An empty text box produces "sn=*", which matches every user in this
                // category. Any "*" the user types is escaped and does not act as a wildcard.
                dssearch.Filter = "(&(objectCategory=person)(objectClass=user)(msExchUMEnabledFlags=831)(sn=" + EscapeLdapFilterValue(textBox1.Text) + "*))";

                dssearch.PropertiesToLoad.Add("cn");
                dssearch.PropertiesToLoad.Add("proxyAddresses");
                dssearch.PropertiesToLoad.Add("mail");

                results = dssearch.FindAll();

                lblResults.Text = "User results: " + results.Count;

                string displayName = "";
                string username = "";
                string userEmail = "";

                foreach (SearchResult result in results)
                {
                    ResultPropertyCollection _rpc = result.Properties;

                    TreeNode rpcNode = new TreeNode();

                    // Key handling is the same as in FindUsersByDisplayName. Keys arrive in lower
                    // case, and cn, proxyaddresses and adspath fill the node.
                    foreach (DictionaryEntry _rp in _rpc)
                    {
                        if ((string)_rp.Key == "cn")
                        {
                            ResultPropertyValueCollection _rpValueCollection = (ResultPropertyValueCollection)_rp.Value;
                            displayName = (string)_rpValueCollection[0];
                            _rpValueCollection = null;
                        }
                        else
                        {
                            //get the proxyaddresses
                            if ((string)_rp.Key == "proxyaddresses")
                            {
                                ResultPropertyValueCollection _rpValueCollection = (ResultPropertyValueCollection)_rp.Value;
                                foreach (string v in _rpValueCollection)
                                {
                                    rpcNode.Nodes.Add(v);
                                    // As in the display-name search, a case-sensitive "SMTP"
                                    // prefix marks the primary address. A malformed entry repeats
                                    // the previous userEmail.
                                    if (v.StartsWith("SMTP"))
                                    {
                                        string[] addressParts = v.Split(':');
                                        if (addressParts.Length == 2)
                                        {
                                            userEmail = addressParts[1];
                                        }

                                        rpcNode.Nodes.Add("Primary email: " + userEmail);
                                    }
                                }
                            }
                            else
                            {
                                //get the username from adspath
                                if ((string)_rp.Key == "adspath")
                                {
                                    ResultPropertyValueCollection _rpValueCollection = (ResultPropertyValueCollection)_rp.Value;
                                    username = (string)_rpValueCollection[0];

                                    rpcNode.Nodes.Add(username);
                                    rpcNode.Tag = username;
                                    _rpValueCollection = null;
                                }
                            }
                        }
                    }
                    rpcNode.Text = displayName;
                    tvUserResults.Nodes.Add(rpcNode);
                }
            }
            catch (Exception ex)
            { MessageBox.Show(ex.Message); }
            finally
            {
                // Disposal happens on every path, as in the display-name search.
                if (results != null) results.Dispose();
                if (dssearch != null) dssearch.Dispose();
            }
        }

        /// <summary>
        /// Escapes the LDAP filter metacharacters backslash, asterisk, parentheses and NUL as a
        /// backslash plus two hex digits, so the typed text is matched literally. For example
        /// "O(Brien*" becomes "O\28Brien\2a". A null input returns an empty string, and an empty
        /// input returns itself.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Nothing needs escaping in an empty string. A null input is turned into an empty
            // string, so the caller's concatenation still builds a valid filter.
            if (string.IsNullOrEmpty(value))
            {
                return value ?? "";
            }

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                // Each metacharacter becomes a backslash and its two-digit lower-case hex code.
                // For example, "a\b" becomes "a\5cb". All other characters are copied unchanged.
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            // Same action as the "Add user" context-menu item.
            AddToList();
        }

        /// <summary>
        /// Does nothing when no result node is selected. Selecting a child node, such as an address
        /// line, adds that child on its own.
        /// </summary>
        private void AddToList()
        {
            if (tvUserResults.SelectedNode != null)
            {
                // A duplicate shows a message box from CheckForDup and adds nothing. Child nodes
                // have null Tags, so once one child line has been added, any other child line
                // counts as a duplicate of it.
                if (!CheckForDup(tvUserResults.SelectedNode))
                {
                    // Clone copies the whole subtree, so the addresses and adspath lines move with
                    // the user.
                    TreeNode theNode = (TreeNode)tvUserResults.SelectedNode.Clone();

                    // The clone is always added at the top level, even when a child line was
                    // selected.
                    tvExcludeUsers.Nodes.Add(theNode);
                }
            }
        }

        /// <summary>
        /// Duplicates are detected by Tag, which holds the adspath, not by display text, so two
        /// users with the same cn can both be excluded. Two nodes with null Tags count as equal.
        /// Only top-level nodes of tvExcludeUsers are checked.
        /// </summary>
        private bool CheckForDup(TreeNode treeNode)
        {
            // A linear scan, so each add costs time in proportion to the number of users already
            // excluded.
            for (int i = 0; i < tvExcludeUsers.Nodes.Count; i++)
            {
                if (object.Equals(treeNode.Tag, tvExcludeUsers.Nodes[i].Tag))
                {
                    MessageBox.Show("User: " + treeNode.Text + " is already in the excluded list.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wired to the "Add user" item on the results tree's context menu.
        /// </summary>
        private void addUserToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AddToList();
        }

        /// <summary>
        /// Removes only the selected node. If a child line is selected, only that line is removed
        /// and the user stays in the list.
        /// </summary>
        private void removeUserToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // SelectedNode is null when nothing is selected, so the menu then does nothing.
            if (tvExcludeUsers.SelectedNode != null)
            {
                tvExcludeUsers.SelectedNode.Remove();
            }
        }

        /// <summary>
        /// Saved is set before Close, so the caller sees true after the form closes. Closing
        /// through the window frame leaves Saved unchanged from its last value, which starts as
        /// false.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            Saved = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // The list stays filled. Only the flag tells the caller to ignore it.
            Saved = false;
            this.Close();
        }

        /// <summary>
        /// Standard designer disposal. components holds the two context menus, and base.Dispose
        /// releases the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires five handlers: Search, Add user, Remove user, Close
        /// (btnSave) and Cancel. cbSearchBy starts as "Last Name", so a search without changing the
        /// combo runs FindUsersByName. The combo box also accepts typed text, which btnSearch_Click
        /// ignores unless it matches a mode exactly.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmAddExcludedUser));
            this.label1 = new Label();
            this.cbSearchBy = new ComboBox();
            this.textBox1 = new TextBox();
            this.btnSearch = new Button();
            this.splitContainer1 = new SplitContainer();
            this.tvUserResults = new TreeView();
            this.CMuserResults = new ContextMenuStrip(this.components);
            this.addUserToolStripMenuItem = new ToolStripMenuItem();
            this.lblResults = new Label();
            this.tvExcludeUsers = new TreeView();
            this.CMuserExclude = new ContextMenuStrip(this.components);
            this.removeUserToolStripMenuItem = new ToolStripMenuItem();
            this.label3 = new Label();
            this.btnSave = new Button();
            this.BtnCancel = new Button();
            this.label2 = new Label();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.CMuserResults.SuspendLayout();
            this.CMuserExclude.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 20);
            this.label1.Name = "label1";
            this.label1.Size = new Size(58, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Search by:";
            // 
            // cbSearchBy
            // 
            this.cbSearchBy.FormattingEnabled = true;
            this.cbSearchBy.Items.AddRange(new object[] {
            "Last Name",
            "Display Name"});
            this.cbSearchBy.Location = new Point(76, 12);
            this.cbSearchBy.Name = "cbSearchBy";
            this.cbSearchBy.Size = new Size(121, 21);
            this.cbSearchBy.TabIndex = 1;
            this.cbSearchBy.Text = "Last Name";
            // 
            // textBox1
            // 
            this.textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.textBox1.Location = new Point(203, 13);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(235, 20);
            this.textBox1.TabIndex = 2;
            // 
            // btnSearch
            // 
            this.btnSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnSearch.Location = new Point(444, 11);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new Size(75, 23);
            this.btnSearch.TabIndex = 3;
            this.btnSearch.Text = "Search";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new EventHandler(this.btnSearch_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.splitContainer1.Location = new Point(3, 45);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.tvUserResults);
            this.splitContainer1.Panel1.Controls.Add(this.lblResults);
            this.splitContainer1.Panel2.Controls.Add(this.tvExcludeUsers);
            this.splitContainer1.Panel2.Controls.Add(this.label3);
            this.splitContainer1.Size = new Size(516, 325);
            this.splitContainer1.SplitterDistance = 202;
            this.splitContainer1.TabIndex = 4;
            // 
            // tvUserResults
            // 
            this.tvUserResults.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tvUserResults.ContextMenuStrip = this.CMuserResults;
            this.tvUserResults.Location = new Point(3, 16);
            this.tvUserResults.Name = "tvUserResults";
            this.tvUserResults.Size = new Size(196, 306);
            this.tvUserResults.TabIndex = 0;
            // 
            // CMuserResults
            // 
            this.CMuserResults.Items.AddRange(new ToolStripItem[] {
            this.addUserToolStripMenuItem});
            this.CMuserResults.Name = "CMuserResults";
            this.CMuserResults.Size = new Size(129, 26);
            // 
            // addUserToolStripMenuItem
            // 
            this.addUserToolStripMenuItem.Name = "addUserToolStripMenuItem";
            this.addUserToolStripMenuItem.Size = new Size(128, 22);
            this.addUserToolStripMenuItem.Text = "Add user";
            this.addUserToolStripMenuItem.Click += new EventHandler(this.addUserToolStripMenuItem_Click);
            // 
            // lblResults
            // 
            this.lblResults.AutoSize = true;
            this.lblResults.Location = new Point(0, 0);
            this.lblResults.Name = "lblResults";
            this.lblResults.Size = new Size(62, 13);
            this.lblResults.TabIndex = 5;
            this.lblResults.Text = "User results";
            // 
            // tvExcludeUsers
            // 
            this.tvExcludeUsers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tvExcludeUsers.ContextMenuStrip = this.CMuserExclude;
            this.tvExcludeUsers.Location = new Point(-1, 16);
            this.tvExcludeUsers.Name = "tvExcludeUsers";
            this.tvExcludeUsers.Size = new Size(308, 306);
            this.tvExcludeUsers.TabIndex = 7;
            // 
            // CMuserExclude
            // 
            this.CMuserExclude.Items.AddRange(new ToolStripItem[] {
            this.removeUserToolStripMenuItem});
            this.CMuserExclude.Name = "CMuserExclude";
            this.CMuserExclude.Size = new Size(149, 26);
            // 
            // removeUserToolStripMenuItem
            // 
            this.removeUserToolStripMenuItem.Name = "removeUserToolStripMenuItem";
            this.removeUserToolStripMenuItem.Size = new Size(148, 22);
            this.removeUserToolStripMenuItem.Text = "Remove user";
            this.removeUserToolStripMenuItem.Click += new EventHandler(this.removeUserToolStripMenuItem_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(2, 0);
            this.label3.Name = "label3";
            this.label3.Size = new Size(86, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Users to exclude";
            // 
            // btnSave
            // 
            this.btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnSave.Location = new Point(444, 373);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(75, 23);
            this.btnSave.TabIndex = 7;
            this.btnSave.Text = "Close";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            // 
            // BtnCancel
            // 
            this.BtnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.BtnCancel.Location = new Point(363, 373);
            this.BtnCancel.Name = "BtnCancel";
            this.BtnCancel.Size = new Size(75, 23);
            this.BtnCancel.TabIndex = 8;
            this.BtnCancel.Text = "Cancel";
            this.BtnCancel.UseVisualStyleBackColor = true;
            this.BtnCancel.Click += new EventHandler(this.BtnCancel_Click);
            // 
            // label2
            // 
            this.label2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label2.AutoSize = true;
            this.label2.Location = new Point(6, 373);
            this.label2.Name = "label2";
            this.label2.Size = new Size(109, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Right click for options";
            // 
            // frmAddExcludedUser
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(523, 411);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.BtnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.btnSearch);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.cbSearchBy);
            this.Controls.Add(this.label1);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "frmAddExcludedUser";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Add Excluded Users";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.CMuserResults.ResumeLayout(false);
            this.CMuserExclude.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
