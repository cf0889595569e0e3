/*
 * Showing and then closing the control form must write exactly one new "Log *.txt" file in the
 * working directory, holding only the waiting line; the test deletes that file afterwards.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TrainSimV0._2.Tests
{
    public class FrmControlTests
    {
        [Fact]
        public void ClosingWritesLogFile()
        {
            string[] before = Directory.GetFiles(".", "Log *.txt");
            FrmControl form = new FrmControl();
            form.Show();
            form.Close();

            // Single fails the test if closing wrote no new log or more than one.
            string log = Directory.GetFiles(".", "Log *.txt").Except(before).Single();
            Assert.Equal(new[] { "Waiting for startServer request..." }, File.ReadAllLines(log));
            File.Delete(log);
        }
    }
}
