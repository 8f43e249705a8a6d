using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WinIn.Tests
{
    public class Form1Tests
    {
        private static object Field(object obj, string name) =>
            typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj);

        // Như Application.Run: form chạy trên luồng có WindowsFormsSynchronizationContext.
        private static Form1 Open()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void Start_ListsAppsAsToggleButtonsAndReadyStatus()
        {
            var form = Open();
            try
            {
                var flow = (FlowLayoutPanel)Field(form, "flowApps");
                var buttons = flow.Controls.Cast<Control>().ToList();
                Assert.All(buttons, b => Assert.Equal(Appearance.Button, Assert.IsType<CheckBox>(b).Appearance));
                Assert.Equal(((IEnumerable)Field(form, "APPS")).Cast<object>(), buttons.Select(b => b.Tag));
                Assert.Equal(new[] { "EVKey", "Google Chrome", "Brave", "Ultra view", "Zalo PC", "Foxit Reader" },
                    buttons.Select(b => b.Text.Trim()));
                Assert.Equal("Trạng thái: Sẵn sàng cài đặt", ((Label)Field(form, "lblStatus")).Text);
            }
            finally { form.Close(); }
        }
    }
}
