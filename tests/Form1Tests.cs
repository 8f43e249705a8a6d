/*
 * xUnit tests that drive Form1 as a user would, reading its private fields and calling its private
 * methods through reflection. Serve writes the files the app downloads into a stubs/www folder
 * found by walking up from the test's base directory. Open installs a WinForms synchronization
 * context, serves an update.json that offers no update, and shows the form. Each install test
 * ticks app toggle buttons and clicks Install. It then pumps messages until Install is enabled
 * again, and checks the status label and the files in the user's Downloads folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WinIn.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field name throws
        /// NullReferenceException here rather than a clear error.
        /// </summary>
        private static object Field(object obj, string name) =>
            typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj);

        /// <summary>
        /// Searches both instance and static non-public methods, so static methods such as
        /// NormalizeVersion are called with a null target.
        /// </summary>
        private static object Call(object obj, string name, params object[] args) =>
            typeof(Form1).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(obj, args);

        private static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        // Ghi file vào stubs/www, nơi stand-in của download.talmeza.example phục vụ.
        private static byte[] Serve(string name, int size, string text = null)
        {
            // If no ancestor holds a "stubs" folder, GetDirectoryName reaches null at the root and
            // Path.Combine throws.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            var path = Path.Combine(dir, "stubs", "www", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var data = text != null ? System.Text.Encoding.UTF8.GetBytes(text) : new byte[size];
            // Seeding with the size makes the bytes repeatable: every call with 70000 writes the
            // same content.
            if (text == null) new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return data;
        }

        // Như Application.Run: form chạy trên luồng có WindowsFormsSynchronizationContext.
        private static Form1 Open()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Serve("main/update.json", 0, "{}"); // không có bản mới: hộp thoại cập nhật là modal
            var form = new Form1();
            form.Show();
            // Lets the form process the messages queued by Show before the test starts clicking.
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Single throws unless exactly one button's trimmed text matches the title, so a wrong or
        /// duplicate title fails the test.
        /// </summary>
        private static void Tick(Form1 form, string title) =>
            ((FlowLayoutPanel)Field(form, "flowApps")).Controls.Cast<CheckBox>().Single(b => b.Text.Trim() == title).Checked = true;

        // Bơm message cho đến khi done() đúng hoặc hết ms.
        private static void Pump(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            // Returns quietly on timeout; callers such as WaitDone assert the condition
            // themselves.
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        // Bơm message cho đến khi nút "Cài đặt" bật lại (lần cài kết thúc), trả về lblStatus.
        private static string WaitDone(Form1 form)
        {
            var install = (Button)Field(form, "btnInstall");
            Pump(() => install.Enabled, 60000);
            Assert.True(install.Enabled, "lần cài không kết thúc");
            return ((Label)Field(form, "lblStatus")).Text;
        }

        [Fact]
        public void Start_ListsAppsAsToggleButtonsAndReadyStatus()
        {
            var form = Open();
            try
            {
                var flow = (FlowLayoutPanel)Field(form, "flowApps");
                var buttons = flow.Controls.Cast<Control>().ToList();
                // IsType fails if any child of flowApps is not a CheckBox.
                Assert.All(buttons, b => Assert.Equal(Appearance.Button, Assert.IsType<CheckBox>(b).Appearance));
                // Each button's Tag must be the matching APPS entry, in the same order.
                Assert.Equal(((IEnumerable)Field(form, "APPS")).Cast<object>(), buttons.Select(b => b.Tag));
                Assert.Equal(new[] { "EVKey", "Google Chrome", "Brave", "Ultra view", "Zalo PC", "Foxit Reader" },
                    buttons.Select(b => b.Text.Trim()));
                Assert.Equal("Trạng thái: Sẵn sàng cài đặt", ((Label)Field(form, "lblStatus")).Text);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void Install_DownloadsLargeInPartsAndSmallInOneStream_ThenUniqueNames()
        {
            // The extra 123 bytes keep the large file off a whole-mebibyte size.
            var big = Serve("EVKey.exe", 6 * 1024 * 1024 + 123);
            var small = Serve("ChromeSetup.exe", 70000);
            Directory.CreateDirectory(Downloads);
            // Removes copies from earlier runs so the first install gets the plain file names.
            foreach (var f in Directory.GetFiles(Downloads, "EVKey*.exe").Concat(Directory.GetFiles(Downloads, "ChromeSetup*.exe")))
                File.Delete(f);

            var form = Open();
            try
            {
                Tick(form, "EVKey");
                Tick(form, "Google Chrome");
                var install = (Button)Field(form, "btnInstall");
                install.PerformClick();
                Assert.Equal("Hoàn tất tất cả.", WaitDone(form));
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(Downloads, "EVKey.exe")));
                Assert.Equal(small, File.ReadAllBytes(Path.Combine(Downloads, "ChromeSetup.exe")));

                // Both files now exist, so the second run must save under " (1)" names instead of
                // overwriting.
                install.PerformClick();
                Assert.Equal("Hoàn tất tất cả.", WaitDone(form));
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(Downloads, "EVKey (1).exe")));
                Assert.Equal(small, File.ReadAllBytes(Path.Combine(Downloads, "ChromeSetup (1).exe")));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void Cancel_RightAfterInstall_EndsCancelledAndEnablesInstall()
        {
            Serve("BraveBrowserSetup.exe", 6 * 1024 * 1024);
            var form = Open();
            try
            {
                Tick(form, "Brave");
                ((Button)Field(form, "btnInstall")).PerformClick();
                ((Button)Field(form, "btnCancel")).PerformClick();
                Assert.Equal("Đã hủy.", WaitDone(form));

                // Hủy khi app thứ tư còn chờ slot: UI chỉ bật lại khi ba app đang tải đã dừng hẳn.
                Directory.CreateDirectory(Downloads);
                foreach (var name in new[] { "UltraViewer_setup", "ZaloSetup", "foxit_reader" })
                {
                    // 20 MiB per file keeps the three downloads running when the delayed cancel
                    // fires after 150 ms.
                    Serve(name + ".exe", 20 * 1024 * 1024);
                    foreach (var f in Directory.GetFiles(Downloads, name + "*.exe")) File.Delete(f);
                }
                foreach (var title in new[] { "Ultra view", "Zalo PC", "Foxit Reader" }) Tick(form, title);
                var cancel = (Button)Field(form, "btnCancel");
                ((Button)Field(form, "btnInstall")).PerformClick();
                // Bấm "Hủy" khi ba app đang tải dở (qua hàng message của UI, như người dùng bấm).
                Task.Delay(150).ContinueWith(_ => form.BeginInvoke(new Action(cancel.PerformClick)));
                Assert.Equal("Đã hủy.", WaitDone(form));
                // Never true, so it pumps the full second to let any late status updates arrive.
                Pump(() => false, 1000); // không còn status nào của các app đến sau "Đã hủy."
                Assert.Equal("Đã hủy.", ((Label)Field(form, "lblStatus")).Text);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void UpdateCheck_ReadsServedJsonTrimmed_NullWithoutUrl_AndNormalizesVersions()
        {
            // The form is never shown; using disposes it at the end of the test.
            using var form = new Form1();
            // Như StartUpdateCheck: gọi từ luồng nền, không có SynchronizationContext của UI.
            SynchronizationContext.SetSynchronizationContext(null);
            object Fetch()
            {
                // Invoke returns the Task as an object, so its Result is read through reflection.
                // Reading it blocks until the fetch finishes.
                var task = Call(form, "TryFetchUpdateInfoAsync", CancellationToken.None);
                return task.GetType().GetProperty("Result").GetValue(task);
            }

            // A capitalised key and padded values check that the key is matched regardless of case
            // and that both values are trimmed.
            Serve("main/update.json", 0, "{\"Version\": \" 1.0.0 \", \"url\": \" https://download.talmeza.example/WinIn.exe \"}");
            var info = Fetch();
            Assert.Equal("1.0.0", info.GetType().GetProperty("version").GetValue(info));
            Assert.Equal("https://download.talmeza.example/WinIn.exe", info.GetType().GetProperty("url").GetValue(info));

            // Without a url the fetch yields null even though a version is present.
            Serve("main/update.json", 0, "{\"version\": \"1.0.0\"}");
            Assert.Null(Fetch());

            Assert.Equal("1.2.0.0", Call(null, "NormalizeVersion", "1.2"));
            Assert.Equal("1.0.3.0", Call(null, "NormalizeVersion", "1.x.3"));
        }
    }
}
