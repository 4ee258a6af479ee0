/*
 * xUnit tests that drive Form1 and its Features control against packages built for each test. Each
 * test gets its own temporary folder and Form1, and points the ToolPath registry value at that
 * folder. Dispose puts back the value read before the test started. MakePackage uses msibuild to
 * import Property.idt and Feature.idt from the test output folder, optionally running one SQL
 * query, and Run fails the test on any nonzero exit code. Press and ClickTitle push key and mouse
 * events into the TreeView's protected handlers, so changes pass through the same paths as user
 * input. AssertFeature then compares Value, Enable and the node's check box.
 */
using System;

namespace BrandingTool.Tests
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Xunit;

    // One class: Features keeps its tree and feature list in static fields.
    public class FeaturesTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance, so packages from different tests never share a folder.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "BrandingToolTests." + Guid.NewGuid());
        private readonly Form1 m_form = new Form1();
        /// <summary>
        /// Field initializers run before the constructor overwrites the value, so this holds the
        /// user's own setting for Dispose to restore.
        /// </summary>
        private readonly string m_toolPath = Form1.ReadToolPath();

        public FeaturesTests()
        {
            Directory.CreateDirectory(m_dir);
            SetToolPath(m_dir);
            // Showing the form creates the window handles, which TreeNode.Bounds in ClickTitle
            // relies on.
            m_form.Show();
        }

        public void Dispose()
        {
            m_form.Dispose();
            Directory.Delete(m_dir, true);
            SetToolPath(m_toolPath);
        }

        // "" leaves no key at all
        private static void SetToolPath(string path)
        {
            // Passing false makes a missing key no error, so this also works on a machine without
            // the key.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\BrandingTool", false);
            if (path != "")
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\BrandingTool"))
                {
                    key.SetValue("ToolPath", path);
                }
            }
        }

        private string MakePackage(string name, string query = null)
        {
            string path = Path.Combine(m_dir, name);
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Every package starts from the same two tables. A query, such as the Title UPDATE in
            // the first test, changes only that package.
            Run("msibuild", "\"" + path + "\" -i \"" + Path.Combine(dir, "Property.idt") + "\" -i \""
                + Path.Combine(dir, "Feature.idt") + "\"" + (query == null ? "" : " -q \"" + query + "\""));
            return path;
        }

        private static string Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static Features.feature F(string name)
        {
            return Features.g_featureList[name];
        }

        // as the user does: select the node and press Space on it
        private static void Press(string name)
        {
            TreeView tree = F(name).TreeNode.TreeView;
            tree.SelectedNode = F(name).TreeNode;
            // OnKeyDown is protected, so it is invoked by reflection. The tests rely on each Space
            // press toggling the selected node, as two presses in a row restore its state.
            Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.Space));
        }

        private static void ClickTitle(string name)
        {
            Rectangle bounds = F(name).TreeNode.Bounds;
            // Aims 5 pixels inside the left edge of the label at its vertical middle. That hits
            // the title, not the check box, which lies outside Bounds.
            MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 5, bounds.Y + bounds.Height / 2, 0);
            Raise(F(name).TreeNode.TreeView, "OnMouseDown", click);
            // Both down and up are sent with the same arguments, as a real click does.
            Raise(F(name).TreeNode.TreeView, "OnMouseUp", click);
        }

        private static void Raise(TreeView tree, string method, EventArgs e)
        {
            tree.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tree, new object[] { e });
        }

        private static void AssertFeature(string name, bool value, bool enable)
        {
            Assert.True(value == F(name).Value, name + " value");
            Assert.True(enable == F(name).Enable, name + " enable");
            // The model value and the visible check box must agree.
            Assert.True(value == F(name).TreeNode.Checked, name + " check");
        }

        [Fact]
        public void OpenShowsEachFeatureAndReplacesTheTree()
        {
            m_form.OpenPackage(MakePackage("first.msi"));

            // Only the text before the '\0' written after a string value is compared; whatever
            // follows it in the node text is not checked.
            Assert.StartsWith("Core Components\0", F("CoreFeature").TreeNode.Text);
            AssertFeature("CoreFeature", true, true);
            AssertFeature("SACMonitor", true, true);            // Level = INSTALLLEVEL
            AssertFeature("AntiKeyLogger", false, true);        // Level above it
            AssertFeature("BsecCompatibleMode", false, true);   // Level 0
            AssertFeature("LegacyAPI", true, false);            // Attributes 24
            Assert.Equal(Color.Gray, F("LegacyAPI").TreeNode.ForeColor);

            m_form.OpenPackage(MakePackage("second.msi", "UPDATE Feature SET Title='Tools' WHERE Feature='SACTools'"));

            // 29 is the number of rows in Form1's table and 6 is the number of rows without a
            // parent, so nothing from the first open remains.
            Assert.Equal(29, Features.g_featureList.Count);
            Assert.Equal(6, F("CoreFeature").TreeNode.TreeView.Nodes.Count);
            Assert.StartsWith("Tools\0", F("SACTools").TreeNode.Text);
        }

        [Fact]
        public void SaveWritesTheChosenFeatures()
        {
            string path = MakePackage("save.msi");
            m_form.OpenPackage(path);
            Press("SACTools");
            m_form.SavePackage();

            // msiinfo prints three header lines before the tab-separated rows. In the Feature
            // table's column order, field 5 is Level and field 7 is Attributes.
            Dictionary<string, string[]> rows = Run("msiinfo", "export \"" + path + "\" Feature")
                .Split('\n').Skip(3).Where(line => line.Length > 0).Select(line => line.TrimEnd('\r').Split('\t'))
                .ToDictionary(row => row[0]);
            // Unchecking SACTools saves Level 0, while checked features keep Level 3. LegacyAPI
            // keeps 3 and its Attributes of 24 are left unchanged.
            Assert.Equal(new[] { "0", "8" }, new[] { rows["SACTools"][5], rows["SACTools"][7] });
            Assert.Equal(new[] { "3", "8" }, new[] { rows["CoreFeature"][5], rows["CoreFeature"][7] });
            Assert.Equal(new[] { "3", "24" }, new[] { rows["LegacyAPI"][5], rows["LegacyAPI"][7] });

            // Reopening the file shows that the write reached the file, not only the open handle.
            m_form.OpenPackage(path);

            AssertFeature("SACTools", false, true);
            AssertFeature("BsecCompatibleMode", false, true);
        }

        [Fact]
        public void OpenWithoutToolPathFails()
        {
            SetToolPath("");

            // The message does not come from Form1's own code, so it is raised in one of the
            // Features calls that OpenPackage makes.
            myCustomException error = Assert.Throws<myCustomException>(() => m_form.OpenPackage(MakePackage("no-tool.msi")));
            Assert.Equal("Please Provide the path for Customization Tool through registry.", error.Message);
        }

        [Fact]
        public void SelectingOrCheckingShowsTheDescription()
        {
            m_form.OpenPackage(MakePackage("description.msi"));
            // The search includes nested controls, because the label lives inside Features rather
            // than directly on the form.
            Control description = m_form.Controls.Find("lblDescription", true)[0];

            Press("eTokenVirtual");
            Assert.StartsWith("Support for virtual tokens\0", description.Text);
            // The description also follows a selection made with the mouse.
            ClickTitle("IDPrime");
            Assert.StartsWith("Support for IDPrime cards\0", description.Text);
            AssertFeature("IDPrime", true, true);
        }

        [Fact]
        public void CheckSetsChildrenAndParentButNoGreyNode()
        {
            m_form.OpenPackage(MakePackage("tree.msi"));

            // Toggling CAPI carries its new state down to eTokenCAPI and IDPrimeCAPI.
            Press("CAPI");
            AssertFeature("eTokenCAPI", false, true);
            AssertFeature("IDPrimeCAPI", false, true);
            Press("SACService");
            Assert.True(F("Services").TreeNode.Checked);
            // A parent is checked only while all its children are. Unchecking SACMonitor clears
            // Services and checking it again restores it, so no partly checked state appears.
            Press("SACMonitor");
            AssertFeature("Services", false, true);
            Press("SACMonitor");
            AssertFeature("Services", true, true);
            // LegacyAPI is disabled (Attributes 24), so Space leaves it checked.
            Press("LegacyAPI");
            AssertFeature("LegacyAPI", true, false);
        }

        [Fact]
        public void IDGoModes()
        {
            m_form.OpenPackage(MakePackage("idgo.msi"));

            // IDGoMinidriver clears and disables the rest of the tree, such as CoreFeature and
            // SACTools, but leaves IDGoPKCS11 available.
            Press("IDGoMinidriver");
            AssertFeature("CoreFeature", false, false);
            AssertFeature("SACTools", false, false);
            AssertFeature("IDGoPKCS11", false, true);
            // Adding IDGoPKCS11 turns some features back on but keeps them locked, such as
            // CoreFeature and IDPrime, while CAPI and IDPrimeKSP stay off.
            Press("IDGoPKCS11");
            AssertFeature("CoreFeature", true, false);
            AssertFeature("IDPrime", true, false);
            AssertFeature("CAPI", false, false);
            AssertFeature("IDPrimeKSP", false, false);
            Press("IDGoPKCS11");
            AssertFeature("CoreFeature", false, false);
            // With both IDGo children cleared, the normal enabled tree comes back.
            Press("IDGoMinidriver");
            AssertFeature("CoreFeature", true, true);
            AssertFeature("CAPI", true, true);
            // Checking the IDGoCompatibleMode parent checks IDGoMinidriver and leaves eTokenPKCS11
            // on but locked.
            Press("IDGoCompatibleMode");
            AssertFeature("IDGoMinidriver", true, true);
            AssertFeature("eTokenPKCS11", true, false);
            AssertFeature("KSP", false, false);
            Press("IDGoMinidriver");
            AssertFeature("IDGoPKCS11", true, true);
            AssertFeature("CAPI", true, true);
        }

        [Fact]
        public void ETokenJavaSetsItsDrivers()
        {
            m_form.OpenPackage(MakePackage("java.msi"));

            // eTokenJava checks eTokenDrivers and locks CAPI and KSP on. Unchecking it releases
            // them and clears eTokenDrivers and eTokenCAPI, while CNG stays checked.
            Press("eTokenJava");
            AssertFeature("eTokenDrivers", true, true);
            AssertFeature("CAPI", true, false);
            AssertFeature("KSP", true, false);
            Press("eTokenJava");
            AssertFeature("eTokenDrivers", false, true);
            AssertFeature("eTokenCAPI", false, true);
            AssertFeature("CNG", true, true);

            // In IDGo mode, toggling eTokenJava twice must not re-enable CAPI.
            Press("IDGoCompatibleMode");
            Press("eTokenJava");
            Press("eTokenJava");
            Assert.False(F("CAPI").Enable);
        }

        [Fact]
        public void AntiScreenCaptureNeedsAntiKeyLogger()
        {
            m_form.OpenPackage(MakePackage("anti.msi"));

            // The link works both ways: AntiScreenCapture pulls AntiKeyLogger in, and dropping
            // AntiKeyLogger drops AntiScreenCapture.
            Press("AntiScreenCapture");
            AssertFeature("AntiKeyLogger", true, true);
            Press("AntiKeyLogger");
            AssertFeature("AntiScreenCapture", false, true);
        }

        [Fact]
        public void CreateFeaturesAddsANode()
        {
            m_form.OpenPackage(MakePackage("create.msi"));
            Features features = m_form.Controls.OfType<Features>().Single();

            // With these arguments, Extra ends up checked, disabled and gray under Applications,
            // and its node shows the third string rather than the name.
            features.CreateFeatures(false, true, true, "Extra", "An extra feature", "Extra Tools", F("Applications"));
            // Run after adding, as OpenPackage does after its loop, before any node state is
            // checked.
            features.UpdateValue();

            Assert.Same(F("Applications").TreeNode, F("Extra").TreeNode.Parent);
            // An exact match works here because text passed straight in has no '\0' tail, unlike
            // titles read from a package.
            Assert.Equal("Extra Tools", F("Extra").TreeNode.Text);
            AssertFeature("Extra", true, false);
            Assert.Equal(Color.Gray, F("Extra").TreeNode.ForeColor);
        }
    }
}
