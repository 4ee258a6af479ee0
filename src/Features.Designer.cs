using System;

namespace BrandingTool
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Reflection;
    using System.Resources;
    using WindowsInstaller;

    public class Features : UserControl
    {
        private static TreeViewNoDoubleClick g_treeViewFeatures = null;
        public static Dictionary<string, feature> g_featureList;
        private int installLevel;
        private bool g_ignor = false;

        private IContainer components = null;
        private GroupBox gpFeaturesToInstall;
        private TreeViewNoDoubleClick treeViewFeatures;
        private GroupBox groupBoxDescription;
        private Label lblDescription;

        public Features()
        {
            InitializeComponent();
            g_treeViewFeatures = treeViewFeatures;
            g_featureList = new Dictionary<string, feature>();
            ResourceManager rm = new ResourceManager("BrandingTool.Resources.Resource1", Assembly.GetAssembly(typeof(Form1)));
        }

        public bool GetInstallLevel(IntPtr dbHandle)
        {
            string szQuery;
            string myCustomExceptionStr = "";
            MsiError cErr;
            IntPtr hView = IntPtr.Zero;
            IntPtr hRec = IntPtr.Zero;

            // create view
            szQuery = "SELECT Property, Value FROM Property WHERE Property='INSTALLLEVEL'";
            try
            {
                cErr = MsiInterop.MsiDatabaseOpenView(dbHandle, szQuery, out hView);
                if (cErr != 0)
                {
                    myCustomExceptionStr = "MsiDatabaseOpenView failed with error" + cErr;
                    throw new myCustomException(myCustomExceptionStr);
                }

                // execute the view
                cErr = MsiInterop.MsiViewExecute(hView, IntPtr.Zero);
                if (cErr != 0)
                {
                    myCustomExceptionStr = "MsiViewExecute failed with error " + cErr;
                    throw new myCustomException(myCustomExceptionStr);
                }
                cErr = MsiInterop.MsiViewFetch(hView, ref hRec);
                if (cErr != 0)
                {
                    myCustomExceptionStr = "MsiViewFetch failed with error " + cErr;
                    throw new myCustomException(myCustomExceptionStr);
                }
                installLevel = MsiInterop.MsiRecordGetInteger(hRec, 2);
                if (installLevel == int.MinValue)
                {
                    myCustomExceptionStr = "MsiRecordGetInteger failed with error MSI_NULL_INTEGER";
                    throw new myCustomException(myCustomExceptionStr);
                }
            }
            catch (myCustomException)
            {
                return false;
            }
            finally
            {
                // cleanup
                MsiInterop.MsiCloseHandle(hRec);
                MsiInterop.MsiViewClose(hView);
                MsiInterop.MsiCloseHandle(hView);
            }
            return true;
        }

        public feature GetFeaturesDataEx(IntPtr dbHandle, string featureName, feature parent = null, bool isVisble = true)
        {
            feature newF = GetFeaturesData(dbHandle, featureName);

            if (parent != null)
            {
                newF.m_ParentNode = parent.TreeNode;
            }
            newF.Visible = isVisble;
            newF.CreateNode();
            return newF;
        }

        public feature CreateFeatures(bool enable, bool value, bool visible, string name,
                                        string desc, string title, feature parent = null)
        {
            feature newF = new feature(enable, value, visible, name, desc, title, parent);
            if (parent != null)
            {
                newF.m_ParentNode = parent.TreeNode;
            }

            newF.CreateNode();
            return newF;
        }

        private feature GetFeaturesData(IntPtr dbHandle, string featureName)
        {
            int att = 0;
            int iLevel = 0;
            uint descriptionSize = 255;
            string strDescription = new string(' ', (int)descriptionSize);
            uint titleSize = 255;
            string strTitle = new string(' ', (int)titleSize);
            string myCustomExceptionStr = "";
            IntPtr hView = IntPtr.Zero;
            IntPtr hRec = IntPtr.Zero;

            string sql = "SELECT Attributes, Level, Description, Title FROM Feature " +
                 "WHERE Feature ='" + featureName + "'";
            string xmlPath = Form1.ReadToolPath();
            if (xmlPath == "")
            {
                throw new myCustomException("Please Provide the path for Customization Tool through registry.");
            }
            if (featureName != null && featureName.Contains("'"))
            {
                throw new myCustomException("Invalid feature name.");
            }

            MsiError cErr = MsiInterop.MsiDatabaseOpenView(dbHandle, sql, out hView);
            if (cErr != 0)
            {
                myCustomExceptionStr = "MsiDatabaseOpenView failed with error" + cErr;
                throw new myCustomException(myCustomExceptionStr);
            }

            // execute the view
            cErr = MsiInterop.MsiViewExecute(hView, IntPtr.Zero);

            if (cErr != 0)
            {
                myCustomExceptionStr = "MsiViewExecute failed with error " + cErr;
                throw new myCustomException(myCustomExceptionStr);
            }

            cErr = MsiInterop.MsiViewFetch(hView, ref hRec);
            switch (cErr)
            {
                case MsiError.NoError:
                case MsiError.NoMoreItems:
                    if (cErr == 0)
                    {
                        att = MsiInterop.MsiRecordGetInteger(hRec, 1);
                        if (att == int.MinValue)
                        {
                            myCustomExceptionStr = "MsiRecordGetInteger failed with error MSI_NULL_INTEGER";
                            throw new myCustomException(myCustomExceptionStr);
                        }
                    }

                    if (cErr == 0)
                    {
                        iLevel = MsiInterop.MsiRecordGetInteger(hRec, 2);
                        if (iLevel == int.MinValue)
                        {
                            myCustomExceptionStr = "MsiRecordGetInteger failed with error MSI_NULL_INTEGER";
                            throw new myCustomException(myCustomExceptionStr);
                        }
                    }
                    if (cErr == 0)
                    {
                        cErr = MsiInterop.MsiRecordGetString(hRec, 3, strDescription, ref descriptionSize);
                        if (cErr != 0)
                        {
                            myCustomExceptionStr = cErr.ToString();
                            throw new myCustomException(myCustomExceptionStr);
                        }
                    }
                    if (cErr == 0)
                    {
                        cErr = MsiInterop.MsiRecordGetString(hRec, 4, strTitle, ref titleSize);
                        if (cErr != 0)
                        {
                            myCustomExceptionStr = cErr.ToString();
                            throw new myCustomException(myCustomExceptionStr);
                        }
                    }
                    feature newF = new feature((att & 16) == 0, iLevel > 0 && iLevel <= installLevel,
                        true, featureName, strDescription, strTitle);
                    // cleanup
                    MsiInterop.MsiCloseHandle(hRec);
                    MsiInterop.MsiViewClose(hView);
                    MsiInterop.MsiCloseHandle(hView);

                    return newF;
                default:
                    myCustomExceptionStr = "MsiViewFetch failed with error " + cErr;
                    throw new myCustomException(myCustomExceptionStr);
            }
        }

        private void SetAllNodes(TreeNode node, bool value)
        {
            node.Checked = value;
            ((feature)node.Tag).Value = value;


            TreeNode first = node.FirstNode;
            do
            {
                ((feature)first.Tag).Value = value;
                first.Checked = value;
                if (first.GetNodeCount(false) > 0)
                {
                    SetAllNodes(first, value);
                }
                first = first.NextNode;
            }
            while (first != null);
        }

        public void DeleteAll()
        {
            treeViewFeatures.Nodes.Clear();
            g_featureList.Clear();
        }

        public void UpdateValue(bool default_value = false)
        {
            g_ignor = true;
            foreach (var node in g_featureList)
            {
                if (default_value)
                    node.Value.SetDefault();
                else
                    node.Value.SetNode();
            }
            g_ignor = false;
        }

        private void treeViewFeatures_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (g_ignor)
            {
                return;
            }
            ((feature)e.Node.Tag).Value = e.Node.Checked;
            if (e.Action == TreeViewAction.ByMouse || e.Action == TreeViewAction.ByKeyboard)
            {
                if (e.Node.GetNodeCount(false) > 0)
                {
                    SetAllNodes(e.Node, e.Node.Checked);
                }
                ((feature)e.Node.Tag).SetParent(e.Node, e.Node.Checked);

                if (e.Node.Name == g_featureList["IDGoMinidriver"].Name)
                {
                    if (g_featureList["IDGoMinidriver"].Value && !g_featureList["IDGoPKCS11"].Value)
                    {
                        SetMDMode();
                    }
                    if (!g_featureList["IDGoPKCS11"].Value && !g_featureList["IDGoMinidriver"].Value)
                    {
                        UpdateValue(true);
                    }
                    if (g_featureList["IDGoPKCS11"].Value && g_featureList["IDGoMinidriver"].Value)
                    {
                        SetMDBoth();
                    }
                    if (g_featureList["IDGoPKCS11"].Value && !g_featureList["IDGoMinidriver"].Value)
                    {
                        UpdateValue(true);
                        g_featureList["IDGoPKCS11"].Value = true;
                        UpdateValue(false);
                    }
                }
                if (e.Node.Name == g_featureList["IDGoPKCS11"].Name)
                {
                    if (!g_featureList["IDGoPKCS11"].Value && !g_featureList["IDGoMinidriver"].Value)
                    {
                        UpdateValue(true);
                    }
                    if (g_featureList["IDGoPKCS11"].Value && g_featureList["IDGoMinidriver"].Value)
                    {
                        SetMDBoth();
                    }
                    if (g_featureList["IDGoMinidriver"].Value && !g_featureList["IDGoPKCS11"].Value)
                    {
                        SetMDMode();
                    }
                }
                if (e.Node.Name == g_featureList["IDGoCompatibleMode"].Name)
                {

                    if (g_featureList["IDGoCompatibleMode"].Value)
                    {
                        SetMDBoth();
                    }
                    else
                    {

                        UpdateValue(true);
                    }
                }
                if (e.Node.Name == g_featureList["eTokenJava"].Name)
                {
                    if (g_featureList["eTokenJava"].Value)
                    {
                        SetJavaCard();
                    }
                    else
                    {
                        UnSetJavaCard();
                    }
                }
                if (e.Node.Name == g_featureList["AntiScreenCapture"].Name && g_featureList["AntiScreenCapture"].Value) 
                {
                    SetAntiKeyLogger();
                }
                if (e.Node.Name == g_featureList["AntiKeyLogger"].Name && !g_featureList["AntiKeyLogger"].Value)
                {
                    UnSetAntiKeyLogger();
                }
            }
        }

        private void treeViewFeatures_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (g_ignor)
            {
                return;
            }
            if (e.Action == TreeViewAction.ByMouse || e.Action == TreeViewAction.ByKeyboard)
            {
                lblDescription.Text = ((feature)e.Node.Tag).Desc;
            }
        }

        private void treeViewFeatures_BeforeCheck(object sender, TreeViewCancelEventArgs e)
        {
            if (g_ignor)
            {
                return;
            }
            if (e.Action == TreeViewAction.ByMouse || e.Action == TreeViewAction.ByKeyboard)
            {
                lblDescription.Text = ((feature)e.Node.Tag).Desc;
            }

            if (!((feature)e.Node.Tag).Enable)
            {
                e.Cancel = true;
            }
        }

        private void SetAntiKeyLogger()
        {
            g_featureList["AntiKeyLogger"].Value = true;
            UpdateValue(false);
            g_featureList["UIDialogs"].TreeNode.Expand();
        }

        private void UnSetAntiKeyLogger()
        {
            g_featureList["AntiKeyLogger"].Value = false;
            g_featureList["AntiScreenCapture"].Value = false;
            UpdateValue(false);
        }

        private void SetJavaCard()
        {
            g_featureList["DriverFeature"].Value = true;
            g_featureList["eTokenDrivers"].Value = true;

            g_featureList["CAPI"].Value = true;

            g_featureList["eTokenCAPI"].Value = true;
            g_featureList["CNG"].Value = true;
            g_featureList["KSP"].Value = true;

            g_featureList["CAPI"].Enable = false;
            g_featureList["eTokenCAPI"].Enable = false;
            g_featureList["CNG"].Enable = false;
            g_featureList["KSP"].Enable = false;

            UpdateValue(false);
            g_featureList["DriverFeature"].TreeNode.Expand();
            g_featureList["eTokenDevices"].TreeNode.Expand();

            g_featureList["BsecCompatibleMode"].TreeNode.Collapse();
            g_featureList["LegacyAPI"].TreeNode.Collapse();

        }

        private void UnSetJavaCard()
        {

            g_featureList["eTokenDrivers"].Value = false;
            g_featureList["eTokenCAPI"].Value = false;
            g_featureList["KSP"].Value = false;

            if (!g_featureList["IDGoMinidriver"].Value)
            {
                g_featureList["CAPI"].Enable = true;
                g_featureList["eTokenCAPI"].Enable = true;
                g_featureList["CNG"].Enable = true;
                g_featureList["KSP"].Enable = true;
            }

            UpdateValue(false);
            g_featureList["DriverFeature"].TreeNode.Expand();
        }

        private void SetMDMode() // pkcs#11 is off 
        {
            foreach (var node in g_featureList)
            {
                if (node.Value.Name != g_featureList["IDGoCompatibleMode"].Name && node.Value.Name != g_featureList["IDGoPKCS11"].Name
                    && node.Value.Name != g_featureList["IDGoMinidriver"].Name)
                {
                    node.Value.Value = false;
                    node.Value.Enable = false;
                }
            }
            UpdateValue(false);
            treeViewFeatures.CollapseAll();
            g_featureList["IDGoCompatibleMode"].TreeNode.Expand();
        }

        private void SetMDBoth()
        {
            SetMDP11();

            g_featureList["CAPI"].EnableAndValue = false;
            g_featureList["eTokenCAPI"].EnableAndValue = false;
            g_featureList["IDPrimeCAPI"].EnableAndValue = false;
            g_featureList["CNG"].EnableAndValue = false;
            g_featureList["KSP"].EnableAndValue = false;
            g_featureList["IDPrimeKSP"].EnableAndValue = false;

            UpdateValue(false);
            g_featureList["CAPI"].TreeNode.Collapse();
            g_featureList["CNG"].TreeNode.Collapse();
        }

        private void SetMDP11()
        {
            foreach (var node in g_featureList)
            {
                if (node.Value.Name != g_featureList["IDGoCompatibleMode"].Name && node.Value.Name != g_featureList["IDGoPKCS11"].Name
                    && node.Value.Name != g_featureList["IDGoMinidriver"].Name)
                {
                    node.Value.Value = false;
                    node.Value.Enable = false;
                }
            }

            g_featureList["CoreFeature"].Value = true;
            g_featureList["eTokenPKCS11"].Value = true;
            g_featureList["UIDialogs"].Value = true;
            g_featureList["TokenEngines"].Value = true;
            g_featureList["IDPrime"].Value = true;
            g_featureList["eTokenJava"].Enable = true;
            g_featureList["eTokenVirtual"].Enable = true;
            g_featureList["Services"].Enable = true;
            g_featureList["SACService"].Enable = true;
            g_featureList["SACMonitor"].Enable = true;
            g_featureList["IDPrimeCAPI"].Enable = true;
            g_featureList["IDPrimeKSP"].Enable = true;
            g_featureList["Applications"].Enable = true;
            g_featureList["SACTools"].Enable = true;
            g_featureList["AntiKeyLoggerMenu"].Enable = true;
            g_featureList["AntiKeyLogger"].Enable = true;
            g_featureList["AntiScreenCapture"].Enable = true;

            UpdateValue(false);

            treeViewFeatures.CollapseAll();
            g_featureList["IDGoCompatibleMode"].TreeNode.Expand();
            g_featureList["TokenEngines"].TreeNode.Expand();
            g_featureList["CoreFeature"].TreeNode.Expand();
            g_featureList["eTokenDevices"].TreeNode.Expand();
            g_featureList["Services"].TreeNode.Expand();
            g_featureList["Applications"].TreeNode.Expand();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            gpFeaturesToInstall = new GroupBox();
            groupBoxDescription = new GroupBox();
            lblDescription = new Label();
            treeViewFeatures = new TreeViewNoDoubleClick();
            gpFeaturesToInstall.SuspendLayout();
            groupBoxDescription.SuspendLayout();
            SuspendLayout();

            // gpFeaturesToInstall
            gpFeaturesToInstall.Controls.Add(groupBoxDescription);
            gpFeaturesToInstall.Controls.Add(treeViewFeatures);
            gpFeaturesToInstall.Location = new System.Drawing.Point(5, 3);
            gpFeaturesToInstall.Name = "gpFeaturesToInstall";
            gpFeaturesToInstall.Size = new System.Drawing.Size(660, 450);
            gpFeaturesToInstall.TabIndex = 0;
            gpFeaturesToInstall.TabStop = false;
            gpFeaturesToInstall.Text = "Features to install";

            // groupBoxDescription
            groupBoxDescription.Controls.Add(lblDescription);
            groupBoxDescription.Location = new System.Drawing.Point(288, 9);
            groupBoxDescription.Name = "groupBoxDescription";
            groupBoxDescription.Size = new System.Drawing.Size(352, 117);
            groupBoxDescription.TabIndex = 38;
            groupBoxDescription.TabStop = false;
            groupBoxDescription.Text = "Feature Description";

            // lblDescription
            lblDescription.Location = new System.Drawing.Point(6, 16);
            lblDescription.Name = "lblDescription";
            lblDescription.Size = new System.Drawing.Size(342, 100);
            lblDescription.TabIndex = 37;

            // treeViewFeatures
            treeViewFeatures.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            treeViewFeatures.BorderStyle = BorderStyle.FixedSingle;
            treeViewFeatures.CheckBoxes = true;
            treeViewFeatures.Location = new System.Drawing.Point(25, 19);
            treeViewFeatures.Name = "treeViewFeatures";
            treeViewFeatures.Size = new System.Drawing.Size(243, 420);
            treeViewFeatures.TabIndex = 36;
            treeViewFeatures.BeforeCheck += new TreeViewCancelEventHandler(treeViewFeatures_BeforeCheck);
            treeViewFeatures.AfterCheck += new TreeViewEventHandler(treeViewFeatures_AfterCheck);
            treeViewFeatures.AfterSelect += new TreeViewEventHandler(treeViewFeatures_AfterSelect);

            // Features
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(gpFeaturesToInstall);
            Name = "Features";
            Size = new System.Drawing.Size(670, 460);
            gpFeaturesToInstall.ResumeLayout(false);
            groupBoxDescription.ResumeLayout(false);
            ResumeLayout(false);
        }

        public class feature
        {
            private const int installed = 3;
            private const int notInstalled = 0;
            private const int enable = 8;
            private const int disable = 24;
            private bool setDefult = false;
            private bool myEnable;
            private bool myDefEnable;
            private bool myValue;
            private bool myDefVal;
            public bool Visible;

            public string Desc;
            public string Name;
            public string Title;

            public TreeNode TreeNode;
            public TreeNode m_ParentNode;

            public feature(bool enable, bool value, bool visible, string name, string desc, string title, feature parent = null)
            { 
                Enable = enable;
                Value = value;
                Visible = visible;
                Title = title;
                Desc = desc;
                Name = name;
                if (parent != null)
                {
                    m_ParentNode = parent.TreeNode;
                }
                g_featureList.Add(name, this);
                setDefult = true;

            }

            public bool EnableAndValue
            {
                set
                {
                    myEnable = value;
                    myValue = value;
                }
            }

            public bool Enable
            {
                get {return myEnable; }
                set
                {
                    myEnable = value;
                    if (!setDefult)
                    {
                        myDefEnable = value;
                    }
                }
            }

            public bool Value
            {

                get { return myValue; }
                set
                {
                    myValue = value;
                    if (!setDefult)
                    {
                        myDefVal = value;
                    }
                }
            }

            public void SetDefault()
            {
                myValue = myDefVal;
                myEnable = myDefEnable;
                SetNode();
            }

            public void SetParent(TreeNode node, bool value)
            {
                node = node.Parent;
                if (node != null)
                {
                    if (value)
                    {
                        node.Checked = true;
                        return;
                    }

                    bool itemSelected = false;
                    // start looping since Parent may have more than one child node.
                    TreeNode first = node.FirstNode;
                    do
                    {
                        if (first.Checked)
                        {
                            itemSelected = true;
                        }
                        first = first.NextNode;
                    }
                    while (first != null);

                    node.Checked = itemSelected;
                }
            }

            public void CreateNode()
            {
                if (!Visible) return;
                if (TreeNode == null)
                {
                    TreeNode = (m_ParentNode == null ? g_treeViewFeatures.Nodes.Add(Title) : m_ParentNode.Nodes.Add(Title));
                }
            }

            public void SetNode()
            {
                if (!Visible)
                    return;

                TreeNode.Tag = this;
                TreeNode.Name = Name;
                TreeNode.Checked = Value;
                TreeNode.ForeColor = (!Enable) ? System.Drawing.Color.Gray : System.Drawing.Color.Black;
                if (TreeNode.Level < 1)
                {
                    TreeNode.Expand();
                }
                else
                {
                    TreeNode.Collapse();
                }
                SetParent(TreeNode, Value);
            }

            public void SetInstallLevel(IntPtr dbHandle)
            {
                SetFeatureInstallLevel(dbHandle, Name, Value ? installed : notInstalled, Enable ? enable : disable);
            }

            private void SetFeatureInstallLevel(IntPtr dbHandle, String szFeature, int iLevel, int att)
            {
                string szQuery;
                string myCustomExceptionStr = "";
                MsiError cErr;
                IntPtr hView = IntPtr.Zero;
                try
                {
                    if (szFeature != null && szFeature.Contains("'"))
                    {
                        throw new myCustomException("Invalid feature name.");
                    }

                    // create view
                    szQuery = "UPDATE Feature SET Level='" + iLevel + "', Attributes='" + att
                        + "' WHERE Feature='" + szFeature + "'";

                    cErr = MsiInterop.MsiDatabaseOpenView(dbHandle, szQuery, out hView);
                    if (cErr != 0)
                    {
                        myCustomExceptionStr = "MsiDatabaseOpenView failed with error " + cErr;
                        throw new myCustomException(myCustomExceptionStr);
                    }

                    // execute the view
                    cErr = MsiInterop.MsiViewExecute(hView, IntPtr.Zero);
                    if (cErr != 0)
                    {

                        myCustomExceptionStr = "MsiViewExecute failed with error " + cErr;
                        throw new myCustomException(myCustomExceptionStr);
                    }
                    MsiInterop.MsiDatabaseCommit(dbHandle);
                }
                finally
                {
                    // cleanup
                    MsiInterop.MsiViewClose(hView);
                    MsiInterop.MsiCloseHandle(hView);
                }
            }
        }

        private class TreeViewNoDoubleClick : TreeView
        {
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == 0x203) { return; }  // Trap WM_LBUTTONDBLCLK
                base.WndProc(ref m);
            }
        }
    }
}
