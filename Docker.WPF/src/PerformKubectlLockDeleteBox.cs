/*
 * Asks whether to release a kubectl config lock that has been held a long time, returning the bool
 * from ShowYesNo with the OK button relabeled Unlock.
 */
using System;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace Docker.WPF
{
    public static class PerformKubectlLockDeleteBox
    {
        public static bool ShowConfirm()
        {
            return new DialogBox
            {
                Title = "The kubectl config is locked",
                Message = { Text = "The kubectl config is locked." },
                Image = { Source = new BitmapImage(new Uri("Images/msgKubernetes.png", UriKind.Relative)) },
                RichDescription = new Paragraph[]
                {
                    new()
                    {
                        // The body is given as RichDescription, two paragraphs of one Run each,
                        // instead of a Description string; the second paragraph holds the question
                        // the buttons answer.
                        Inlines = 
                        {
                            new Run("The kubectl config cannot be modified while the lock is held. The lock has been held for a long time which means it may have leaked.")
                        }
                    },
                    new()
                    {
                        Inlines =
                        {
                            new Run("Unlock the config?")
                        }
                    }
                },
                OkButton = { Content = "Unlock" },
            }.ShowYesNo();
        }
    }
}
