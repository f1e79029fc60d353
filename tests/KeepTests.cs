using System;
using System.Windows.Forms;
using Xunit;
namespace EvriTix.Bubble
{
    public class KeepTests
    {
        [Fact]
        public void Scratch()
        {
            System.IO.File.WriteAllText("/tmp/k10-exepath.txt", Application.ExecutablePath + "\n" + string.Join(" ", Environment.GetCommandLineArgs()) + "\n" + typeof(BubbleApp).Assembly.Location + "\n" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }
    }
}
