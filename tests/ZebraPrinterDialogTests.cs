using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Peldevik.RfidProgrammer.Services;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    public class ZebraPrinterDialogTests
    {
        private static T Field<T>(ZebraPrinterDialog dialog, string name)
        {
            return (T)typeof(ZebraPrinterDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }

        private static object[] Call(ZebraPrinterDialog dialog, string method, params object[] args)
        {
            typeof(ZebraPrinterDialog).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, args);
            // Invoke copies out and ref values back into args, so returning the array lets callers
            // read them.
            return args;
        }

        private static string Jobs(ZebraPrinterDialog dialog, int order, int epcMode)
        {
            // Order 0 keeps the copies of a number together, and order 1 runs the whole range once
            // per copy. EPC mode 0 gives copy n codec copy n − 1, while mode 1 uses codec copy 0
            // for every label.
            Field<ComboBox>(dialog, "_batchOrderMode").SelectedIndex = order;
            Field<ComboBox>(dialog, "_batchEpcMode").SelectedIndex = epcMode;
            // Numbers 1 to 3 with two copies each. The job list comes back through the fourth
            // argument.
            var jobs = (IList)Call(dialog, "BuildBatchJobs", 1, 3, 2, null, null, 0)[3];
            return string.Join(" ", jobs.Cast<object>().Select(job =>
            {
                var type = job.GetType();
                int number = (int)type.GetProperty("TimingNumber").GetValue(job);
                int copy = (int)type.GetProperty("CopyNumber").GetValue(job);
                // Single fails the test if an EPC matches neither codec copy or both.
                string epc = (string)type.GetProperty("Epc").GetValue(job);
                // Which codec copy the EPC was generated with.
                return number + "/" + copy + "/" + Enumerable.Range(0, 2).Single(codecCopy => epc == ChronelecEpcCodec.Generate(number, codecCopy));
            }));
        }

        [Fact]
        public void BatchFollowsTheChosenOrderAndEpcs()
        {
            using (var dialog = new ZebraPrinterDialog(string.Empty, string.Empty))
            {
                Assert.Equal("1/1/0 1/2/1 2/1/0 2/2/1 3/1/0 3/2/1", Jobs(dialog, 0, 0));
                Assert.Equal("1/1/0 2/1/0 3/1/0 1/2/0 2/2/0 3/2/0", Jobs(dialog, 1, 1));
            }
        }

        [Fact]
        public void NoConnectionTestWhileARollInspectionRuns()
        {
            using (var dialog = new ZebraPrinterDialog(string.Empty, string.Empty))
            {
                Field<TextBox>(dialog, "_host").Text = "127.0.0.1";
                string state = Field<Label>(dialog, "_connectionState").Text;
                // What StartRollInspectionAsync holds while the labels advance.
                typeof(ZebraPrinterDialog).GetField("_rollCancellation", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, new CancellationTokenSource());

                // While _rollCancellation is held, the test must return false and leave the state
                // label untouched. Result blocks this thread until the task ends.
                var test = (Task<bool>)typeof(ZebraPrinterDialog).GetMethod("TestConnectionAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { false });

                Assert.Equal(state, Field<Label>(dialog, "_connectionState").Text);
                Assert.False(test.Result);
            }
        }

        [Fact]
        public void SettingsSurviveReopeningTheDialog()
        {
            // An existing temp file is enough for the reopened dialog to report a custom logo.
            string logo = Path.GetTempFileName();
            using (var dialog = new ZebraPrinterDialog(string.Empty, string.Empty))
            {
                Field<TextBox>(dialog, "_host").Text = "127.0.0.1";
                Field<NumericUpDown>(dialog, "_port").Value = 9200;
                Field<NumericUpDown>(dialog, "_width").Value = 80.5m;
                Field<TextBox>(dialog, "_footer").Text = "www.test.example";
                typeof(ZebraPrinterDialog).GetField("_customLogoPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, logo);
                // The dialog is shown and closed so its closing path runs before a second dialog
                // is built.
                dialog.Show();
                dialog.Close();
            }
            using (var dialog = new ZebraPrinterDialog(string.Empty, string.Empty))
            {
                Assert.Equal("127.0.0.1", Field<TextBox>(dialog, "_host").Text);
                Assert.Equal(9200, Field<NumericUpDown>(dialog, "_port").Value);
                Assert.Equal(80.5m, Field<NumericUpDown>(dialog, "_width").Value);
                Assert.Equal("www.test.example", Field<TextBox>(dialog, "_footer").Text);
                Assert.Equal("Logo personnalisé — ajustement automatique", Field<TextBox>(dialog, "_logoState").Text);
                // Port and logo are set back so later runs neither start from these values nor
                // point at the logo file deleted below.
                Field<NumericUpDown>(dialog, "_port").Value = 9100;
                Call(dialog, "ResetCustomLogo");
            }
            File.Delete(logo);
        }
    }
}
