/*
 * The two dialogs and the main window's task process, driven through their own controls without a
 * modal loop: they need a display (Xvfb here). The task test needs what tests/run puts beside the
 * tests: the stand-in script and runtime/node.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ICNetHotTool;
using Xunit;

namespace ICNetHotTool.Tests
{
    public class FormTests
    {
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void ActivationFormShowsMachineCodeAndRefusesABadCode()
        {
            using (var form = new ActivationForm("尚未激活。"))
            {
                form.Show();
                Assert.Equal(LicenseMachine.GetMachineCode(), Find<TextBox>(form, "machineBox").Text);
                Find<TextBox>(form, "codeBox").Text = "ICH2.not-a-code";
                Find<Button>(form, "btnActivate").PerformClick();
                Label result = Find<Label>(form, "resultLabel");
                var watch = Stopwatch.StartNew();
                while (!Find<Button>(form, "btnActivate").Enabled && watch.ElapsedMilliseconds < 10000) Application.DoEvents();
                Assert.Equal(LicenseVerifier.CheckCode("ICH2.not-a-code", "").Message, result.Text);
                Assert.NotEqual(DialogResult.OK, form.DialogResult);
                Assert.False(File.Exists(LicenseStore.DefaultLicensePath(AppDomain.CurrentDomain.BaseDirectory)));
            }
        }

        [Fact]
        public void AccountManagerLoadsChangesAndSavesTheFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            File.WriteAllText(file, "{\"accounts\":[{\"user\":\"alice\",\"pass\":\"a1\"},{\"user\":\"bob\",\"pass\":\"b1\"}]}");
            using (var form = new AccountManagerForm(file))
            {
                form.Show();
                ListBox list = Find<ListBox>(form, "accountList");
                Assert.Equal(new object[] { "alice", "bob" }, list.Items.Cast<object>().ToArray());

                Find<TextBox>(form, "userBox").Text = "carol";
                Find<TextBox>(form, "passBox").Text = "";
                Find<Button>(form, "btnAdd").PerformClick();
                Assert.Equal(2, list.Items.Count);

                Find<TextBox>(form, "passBox").Text = "c1";
                Find<Button>(form, "btnAdd").PerformClick();
                list.SelectedIndex = 0;
                Find<TextBox>(form, "passBox").Text = "a2";
                Find<Button>(form, "btnEdit").PerformClick();
                list.SelectedIndex = 1;
                Find<Button>(form, "btnDelete").PerformClick();
                Assert.False(form.Changed);
                Find<Button>(form, "btnSave").PerformClick();
                Assert.True(form.Changed);
            }
            var saved = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file, Encoding.UTF8));
            var accounts = (object[])saved["accounts"];
            Assert.Equal(2, accounts.Length);
            Assert.Equal("alice", ((Dictionary<string, object>)accounts[0])["user"]);
            Assert.Equal("a2", ((Dictionary<string, object>)accounts[0])["pass"]);
            Assert.Equal("carol", ((Dictionary<string, object>)accounts[1])["user"]);
        }

        [Fact]
        public void AccountManagerStartsEmptyOnABrokenFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            File.WriteAllText(file, "{not json");
            using (var form = new AccountManagerForm(file))
            {
                Assert.Empty(Find<ListBox>(form, "accountList").Items);
                Assert.Contains("格式不正确", Find<Label>(form, "messageLabel").Text);
            }
        }

        [Fact]
        public void ATaskEndingAfterTheWindowIsClosedIsHarmless()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(Path.Combine(dir, "accounts.local.json"), "{\"accounts\":[{\"user\":\"alice\",\"pass\":\"a1\"}]}");
            var form = new MainForm();
            form.Show();
            typeof(MainForm).GetMethod("StartNode", Private).Invoke(form, new object[] { "multi-at", DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss") });
            var process = (Process)typeof(MainForm).GetField("currentProcess", Private).GetValue(form);
            var log = (TextBox)typeof(MainForm).GetField("logBox", Private).GetValue(form);
            var watch = Stopwatch.StartNew();
            while (!log.Text.Contains("等待到") && watch.ElapsedMilliseconds < 10000) Application.DoEvents();
            Assert.Contains("等待到", log.Text);
            form.Close();
            process.Kill();
            process.WaitForExit();
            // Exited fires now on a pool thread, with the window gone; it must not throw there.
            System.Threading.Thread.Sleep(1000);
        }
    }
}
