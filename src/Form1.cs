/*
 * Shows a window whose Open and Save menu items move feature settings between a Windows Installer
 * package and a Features control. OpenPackage closes any earlier handle and opens the chosen file
 * in transacted mode. It then reads INSTALLLEVEL and loads the fixed feature list row by row,
 * looking up each parent in Features.g_featureList, so a parent must be loaded before its
 * children. The handle stays open so that SavePackage can later write every loaded feature back
 * through it. Errors raised as myCustomException reach the user as a message box.
 */
using System;

namespace BrandingTool
{
    using System.Windows.Forms;
    using Microsoft.Win32;
    using WindowsInstaller;

    public class Form1 : Form
    {
        /// <summary>
        /// Passed to MsiOpenDatabase as the persist argument. A nonzero value opens the package
        /// transacted, so changes are held until the database is committed.
        /// </summary>
        private const int MSIDBOPEN_TRANSACT = 1;

        // { feature, parent }, each parent before its children
        private static readonly string[,] g_features =
        {
            { "CoreFeature", null },
            { "eTokenPKCS11", "CoreFeature" },
            { "UIDialogs", "CoreFeature" },
            { "AntiKeyLoggerMenu", "UIDialogs" },
            { "AntiKeyLogger", "UIDialogs" },
            { "AntiScreenCapture", "UIDialogs" },
            { "TokenEngines", null },
            { "eTokenDevices", "TokenEngines" },
            { "eTokenJava", "eTokenDevices" },
            { "eTokenVirtual", "eTokenDevices" },
            { "IDPrime", "TokenEngines" },
            { "DriverFeature", null },
            { "eTokenDrivers", "DriverFeature" },
            { "CAPI", "DriverFeature" },
            { "eTokenCAPI", "CAPI" },
            { "IDPrimeCAPI", "CAPI" },
            { "CNG", "DriverFeature" },
            { "KSP", "CNG" },
            { "IDPrimeKSP", "CNG" },
            { "BsecCompatibleMode", "DriverFeature" },
            { "LegacyAPI", "DriverFeature" },
            { "Services", null },
            { "SACService", "Services" },
            { "SACMonitor", "Services" },
            { "Applications", null },
            { "SACTools", "Applications" },
            { "IDGoCompatibleMode", null },
            { "IDGoMinidriver", "IDGoCompatibleMode" },
            { "IDGoPKCS11", "IDGoCompatibleMode" }
        };

        /// <summary>
        /// IntPtr.Zero means no package is open. In this class the handle is closed only when
        /// another package is opened, so it outlives the load for SavePackage.
        /// </summary>
        private IntPtr m_dbHandle = IntPtr.Zero;

        private MenuStrip menuStrip;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripMenuItem saveToolStripMenuItem;
        private Features features;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the ToolPath value under HKEY_CURRENT_USER\Software\BrandingTool and gives an
        /// empty string when the key or value is absent. Convert.ToString turns a non-string
        /// registry value into text.
        /// </summary>
        public static string ReadToolPath()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\BrandingTool"))
            {
                return key == null ? "" : Convert.ToString(key.GetValue("ToolPath", ""));
            }
        }

        public void OpenPackage(string path)
        {
            // Turned off first, so that if any step below throws, Save cannot write a half-loaded
            // feature list.
            saveToolStripMenuItem.Enabled = false;
            if (m_dbHandle != IntPtr.Zero)
            {
                // The out argument below overwrites m_dbHandle, so the old handle must be released
                // before the next open.
                MsiInterop.MsiCloseHandle(m_dbHandle);
                m_dbHandle = IntPtr.Zero;
            }

            MsiError cErr = MsiInterop.MsiOpenDatabase(path, (IntPtr)MSIDBOPEN_TRANSACT, out m_dbHandle);
            // Any code other than NoError aborts here, before the old tree is cleared; Save stays
            // disabled.
            if (cErr != 0)
            {
                throw new myCustomException("MsiOpenDatabase failed with error " + cErr);
            }
            // Clears the previous tree so that a second open replaces it. The tests expect 29
            // entries, not 58, after opening twice.
            features.DeleteAll();
            // A false result stops the load before any feature row is read.
            if (!features.GetInstallLevel(m_dbHandle))
            {
                throw new myCustomException("The package holds no INSTALLLEVEL.");
            }
            // Rows run in table order. Six rows have a null parent and become top-level nodes;
            // every other row finds its parent by name among the entries loaded so far.
            for (int i = 0; i < g_features.GetLength(0); i++)
            {
                string parent = g_features[i, 1];
                // For example, CoreFeature passes null, while eTokenJava passes the already-loaded
                // eTokenDevices entry.
                features.GetFeaturesDataEx(m_dbHandle, g_features[i, 0], parent == null ? null : Features.g_featureList[parent]);
            }
            // Called once, after every row exists; the tests call it the same way after
            // CreateFeatures.
            features.UpdateValue();
            saveToolStripMenuItem.Enabled = true;
        }

        public void SavePackage()
        {
            // Each loaded feature writes its own level through the handle kept from OpenPackage,
            // in the enumeration order of g_featureList.
            foreach (var node in Features.g_featureList)
            {
                node.Value.SetInstallLevel(m_dbHandle);
            }
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Windows Installer package (*.msi)|*.msi";
                // Cancel leaves the open package and its tree as they were.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    OpenPackage(dialog.FileName);
                }
                catch (myCustomException ex)
                {
                    // Only myCustomException is caught here; any other exception leaves the click
                    // handler.
                    MessageBox.Show(this, ex.Message);
                }
            }
        }

        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                SavePackage();
                // Reached only when SavePackage returned without throwing.
                MessageBox.Show(this, "Saved.");
            }
            catch (myCustomException ex)
            {
                MessageBox.Show(this, ex.Message);
            }
        }

        /// <summary>
        /// Save starts disabled and is enabled only at the end of a successful OpenPackage. The
        /// Features control is docked to fill the form below the menu.
        /// </summary>
        private void InitializeComponent()
        {
            menuStrip = new MenuStrip();
            openToolStripMenuItem = new ToolStripMenuItem();
            saveToolStripMenuItem = new ToolStripMenuItem();
            features = new Features();
            menuStrip.SuspendLayout();
            SuspendLayout();

            // menuStrip
            menuStrip.Items.AddRange(new ToolStripItem[] { openToolStripMenuItem, saveToolStripMenuItem });
            menuStrip.Location = new System.Drawing.Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new System.Drawing.Size(670, 24);
            menuStrip.TabIndex = 0;

            // openToolStripMenuItem
            openToolStripMenuItem.Name = "openToolStripMenuItem";
            openToolStripMenuItem.Text = "Open...";
            openToolStripMenuItem.Click += new EventHandler(openToolStripMenuItem_Click);

            // saveToolStripMenuItem
            saveToolStripMenuItem.Enabled = false;
            saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            saveToolStripMenuItem.Text = "Save";
            saveToolStripMenuItem.Click += new EventHandler(saveToolStripMenuItem_Click);

            // features
            features.Dock = DockStyle.Fill;
            features.Location = new System.Drawing.Point(0, 24);
            features.Name = "features";
            features.Size = new System.Drawing.Size(670, 460);
            features.TabIndex = 1;

            // Form1
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(670, 484);
            Controls.Add(features);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            Name = "Form1";
            Text = "BrandingTool";
            menuStrip.ResumeLayout(false);
            menuStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
