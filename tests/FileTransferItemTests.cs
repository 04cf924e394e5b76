/*
 * Tests two helpers: how FileTransferItem formats a byte count for display, and how RegistryHelper
 * picks the text editor from the current user's .txt UserChoice key in the registry.
 */
using Microsoft.Win32;
using VelmeVex.Model;
using VelmeVex.Utilities;
using Xunit;

namespace VelmeVex.Tests
{
    [Collection("Registry")]
    public class FileTransferItemTests
    {
        /// <summary>
        /// A unit is used only once the value goes past one of it. 1024 is exactly 1 Kb, so it
        /// stays in bytes. 1536 is 1.5 Kb, which is shown rounded as 2 Kb.
        /// </summary>
        [Theory]
        [InlineData(0L, "0 Bytes")]
        [InlineData(1024L, "1024 Bytes")]
        [InlineData(1536L, "2 Kb")]
        [InlineData(5L * 1024 * 1024, "5 Mb")]
        [InlineData(3L * 1024 * 1024 * 1024, "3 Gb")]
        public void SizeIsShownInTheLargestUnitAboveOne(long bytes, string text)
        {
            Assert.Equal(text, FileTransferItem.ToPrettySize(bytes));
        }

        [Fact]
        public void FilesOpenInTheProgramThatTheTextChoiceNames()
        {
            // Explorer keeps the user's chosen handler for .txt files under this key.
            const string userChoice = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.txt\UserChoice";
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(userChoice))
                {
                    key.SetValue("ProgId", "editor.exe");
                    Assert.Equal("editor.exe", RegistryHelper.GetDefaultTextEditor());

                    // A ProgId that names a file type, not a program.
                    key.SetValue("ProgId", "Editor.TextFile");
                    // A ProgId that is not an .exe name is not used as the editor, and notepad.exe
                    // is returned instead.
                    Assert.Equal("notepad.exe", RegistryHelper.GetDefaultTextEditor());
                }
            }
            finally
            {
                // This runs even when an assert fails, so the key never outlives the test. Passing
                // false means no error if the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(userChoice, false);
            }
        }
    }
}
