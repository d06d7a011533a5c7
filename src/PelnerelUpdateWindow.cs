/*
 * Shows a modal update prompt built from an inline XAML string, filled with texts chosen by the
 * current plugin language, and then acts on the button the user picked. ShowFor gets the texts
 * from Texts, parses the XAML into a Window, finds the named elements and wires each button to
 * record a Choice and close the window, then blocks in ShowDialog. After the dialog returns, a
 * download choice opens the release URL in the default browser, a skip choice records the version
 * as skipped, and any other outcome asks PelnerelUpdate to remind later. Any exception in this
 * flow is logged and not passed to the caller.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using TalmeNex.Pelnerel.Core;

namespace Pelnerel.Pcon
{
    /// <summary>
    /// Update dialog raised when a newer plugin release is found.
    ///
    /// <para>A WPF window with <c>Button</c> elements gives the "Download the new version",
    /// "Remind me later" and "Skip this version" choices. The brand mark is inlined as a vector path.</para>
    ///
    /// <para><see cref="ShowFor"/> shows the window modally and blocks until the user picks a button.</para>
    /// </summary>
    internal static class PelnerelUpdateWindow
    {
        /// <summary>
        /// Parsed at runtime by XamlReader.Parse. ShowFor looks up MainText, ContentText,
        /// BtnDownload, BtnLater and BtnSkip by x:Name and casts them to TextBlock or Button, so
        /// renaming or retyping one of them makes ShowFor throw, log the error and show no dialog.
        /// PrimaryLinkButton is based on LinkButton but replaces the whole template, which gives it
        /// its own hover colours. The styles come before the buttons because StaticResource lookups
        /// need the resource to be defined first. BtnSkip's zero margin removes the 8-pixel gap
        /// below the last button.
        /// </summary>
        private const string Xaml = @"
<Window xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
        xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
        Title=""Raya""
        SizeToContent=""Height"" Width=""460""
        ResizeMode=""NoResize"" ShowInTaskbar=""False""
        WindowStartupLocation=""CenterScreen""
        Background=""#F4EFE8""
        FontFamily=""Segoe UI"">
    <Window.Resources>
        <Style x:Key=""LinkButton"" TargetType=""Button"">
            <Setter Property=""HorizontalContentAlignment"" Value=""Left"" />
            <Setter Property=""Padding"" Value=""16,12"" />
            <Setter Property=""Margin"" Value=""0,0,0,8"" />
            <Setter Property=""FontSize"" Value=""14"" />
            <Setter Property=""Foreground"" Value=""#2B2B2B"" />
            <Setter Property=""Background"" Value=""#FFFFFF"" />
            <Setter Property=""BorderBrush"" Value=""#E0D8CC"" />
            <Setter Property=""BorderThickness"" Value=""1"" />
            <Setter Property=""Cursor"" Value=""Hand"" />
            <Setter Property=""Template"">
                <Setter.Value>
                    <ControlTemplate TargetType=""Button"">
                        <Border x:Name=""b"" CornerRadius=""8""
                                Background=""{TemplateBinding Background}""
                                BorderBrush=""{TemplateBinding BorderBrush}""
                                BorderThickness=""{TemplateBinding BorderThickness}"">
                            <ContentPresenter Margin=""{TemplateBinding Padding}""
                                              HorizontalAlignment=""Left"" VerticalAlignment=""Center"" />
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property=""IsMouseOver"" Value=""True"">
                                <Setter TargetName=""b"" Property=""Background"" Value=""#FBF7F1"" />
                                <Setter TargetName=""b"" Property=""BorderBrush"" Value=""#FDB934"" />
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        <Style x:Key=""PrimaryLinkButton"" TargetType=""Button"" BasedOn=""{StaticResource LinkButton}"">
            <Setter Property=""Background"" Value=""#FF6B35"" />
            <Setter Property=""BorderBrush"" Value=""#FF6B35"" />
            <Setter Property=""Foreground"" Value=""White"" />
            <Setter Property=""FontWeight"" Value=""SemiBold"" />
            <Setter Property=""Template"">
                <Setter.Value>
                    <ControlTemplate TargetType=""Button"">
                        <Border x:Name=""b"" CornerRadius=""8""
                                Background=""{TemplateBinding Background}""
                                BorderBrush=""{TemplateBinding BorderBrush}""
                                BorderThickness=""{TemplateBinding BorderThickness}"">
                            <ContentPresenter Margin=""{TemplateBinding Padding}""
                                              HorizontalAlignment=""Left"" VerticalAlignment=""Center"" />
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property=""IsMouseOver"" Value=""True"">
                                <Setter TargetName=""b"" Property=""Background"" Value=""#E85A25"" />
                                <Setter TargetName=""b"" Property=""BorderBrush"" Value=""#E85A25"" />
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
    </Window.Resources>

    <StackPanel Margin=""24,22,24,20"">
        <Viewbox Width=""44"" Height=""44"" HorizontalAlignment=""Left"" Margin=""0,0,0,14"">
            <Path Fill=""#FDB934""
                  Data=""M200,4L238,162L395,199L238,237L200,395L162,238L4,199L162,161L200,4Z"" />
        </Viewbox>

        <TextBlock x:Name=""MainText"" FontSize=""17"" FontWeight=""SemiBold"" Foreground=""#1F1F1F""
                   TextWrapping=""Wrap"" Margin=""0,0,0,8"" />
        <TextBlock x:Name=""ContentText"" FontSize=""13"" Foreground=""#5A5248""
                   TextWrapping=""Wrap"" Margin=""0,0,0,20"" />

        <Button x:Name=""BtnDownload"" Style=""{StaticResource PrimaryLinkButton}"" />
        <Button x:Name=""BtnLater""    Style=""{StaticResource LinkButton}"" />
        <Button x:Name=""BtnSkip""     Style=""{StaticResource LinkButton}"" Margin=""0"" />
    </StackPanel>
</Window>";

        public static void ShowFor(UpdateInfo info)
        {
            // A null info shows nothing and records no choice, so neither the skip state nor the
            // remind-later state changes.
            if (info == null) return;
            try
            {
                string mainText, contentText, btnDownload, btnLater, btnSkip;
                // Texts assigns all five out strings for every language value, so none of them is
                // left unset here.
                Texts(info.Version, out mainText, out contentText, out btnDownload, out btnLater, out btnSkip);
                // Release notes are appended below the localized body.
                if (!string.IsNullOrEmpty(info.ReleaseNotes))
                    contentText = contentText + "\n\n" + info.ReleaseNotes;

                // A fresh Window is parsed on each call, so the click handlers below only ever see
                // this dialog's choice variable.
                var win = (Window)XamlReader.Parse(Xaml);
                ((TextBlock)win.FindName("MainText")).Text = mainText;
                ((TextBlock)win.FindName("ContentText")).Text = contentText;
                var btnDl = (Button)win.FindName("BtnDownload");
                var btnLt = (Button)win.FindName("BtnLater");
                var btnSk = (Button)win.FindName("BtnSkip");
                btnDl.Content = btnDownload;
                btnLt.Content = btnLater;
                btnSk.Content = btnSkip;

                // Later is the starting value because closing the window from its title bar or
                // with Alt+F4 fires no Click, so that outcome counts as remind later.
                Choice choice = Choice.Later;
                // Each handler sets the choice before it closes the window, because the shared
                // local is read only after ShowDialog returns.
                btnDl.Click += (s, e) => { choice = Choice.Download; win.Close(); };
                btnLt.Click += (s, e) => { choice = Choice.Later; win.Close(); };
                btnSk.Click += (s, e) => { choice = Choice.Skip; win.Close(); };

                // Centre over the application's main window rather than the small panel window.
                try
                {
                    var app = Application.Current;
                    // The check against win is needed because WPF makes the first window created
                    // in an application its MainWindow, and a window cannot own itself.
                    // CenterOwner overrides the CenterScreen setting from the XAML. Any failure
                    // here is swallowed, so the dialog still opens, centred on the screen.
                    if (app != null && app.MainWindow != null && app.MainWindow != win)
                    {
                        win.Owner = app.MainWindow;
                        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                }
                catch { }

                // This call blocks until the window closes, and the choice is read only after
                // that.
                win.ShowDialog();

                if (choice == Choice.Download)
                {
                    RLog.W("update: download " + info.Version);
                    try
                    {
                        Uri url;
                        // Only absolute http or https addresses are opened. For example, a
                        // relative path or a file: URI is logged as invalid and nothing starts.
                        // UseShellExecute = true hands the URL to the shell's default browser;
                        // without it, starting a URL fails on .NET Core, where the default is
                        // false.
                        if (Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out url) && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp))
                            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
                        else
                            RLog.W("update: invalid download url");
                    }
                    catch (Exception ex) { RLog.W("update: browser open failed " + ex.Message); }
                }
                else if (choice == Choice.Skip)
                {
                    RLog.W("update: skipped " + info.Version);
                    PelnerelUpdate.SaveSkipped(PelnerelConfig.UpdateHostSlug, info.Version);
                }
                else
                {
                    RLog.W("update: remind later");
                    // Reached both for BtnLater and for a window closed without pressing any
                    // button.
                    PelnerelUpdate.RemindLater(PelnerelConfig.UpdateHostSlug);
                }
            }
            catch (Exception ex) { RLog.W("update dialog failed: " + ex.Message); }
        }

        /// <summary>
        /// The switch matches only the exact codes "pl", "de", "es" and "it". Any other value,
        /// including null, "en" or "PL", falls through to English. The new version goes into the
        /// headline and PelnerelConfig.Version into the body. For example, newVersion "1.4.0" with
        /// a current version of "1.3.2" gives a headline ending ": 1.4.0" and the body "You have
        /// version 1.3.2."
        /// </summary>
        private static void Texts(string newVersion, out string main, out string content, out string btnDownload, out string btnLater, out string btnSkip)
        {
            string cur = PelnerelConfig.Version;
            switch (PelnerelPlugin.CurrentLanguage)
            {
                case "pl":
                    main = "Dostępna nowa wersja wtyczki Raya: " + newVersion;
                    content = "Masz wersję " + cur + ".";
                    btnDownload = "Pobierz nową wersję";
                    btnLater = "Przypomnij później";
                    btnSkip = "Pomiń tę wersję";
                    break;
                case "de":
                    main = "Eine neue Version des Raya-Plugins ist verfügbar: " + newVersion;
                    content = "Du hast Version " + cur + ".";
                    btnDownload = "Neue Version herunterladen";
                    btnLater = "Später erinnern";
                    btnSkip = "Diese Version überspringen";
                    break;
                case "es":
                    main = "Hay una nueva versión del complemento Raya: " + newVersion;
                    content = "Tienes la versión " + cur + ".";
                    btnDownload = "Descargar la nueva versión";
                    btnLater = "Recordar más tarde";
                    btnSkip = "Omitir esta versión";
                    break;
                case "it":
                    main = "È disponibile una nuova versione del plugin Raya: " + newVersion;
                    content = "Hai la versione " + cur + ".";
                    btnDownload = "Scarica la nuova versione";
                    btnLater = "Ricordamelo più tardi";
                    btnSkip = "Salta questa versione";
                    break;
                default:
                    main = "A new version of the Raya plugin is available: " + newVersion;
                    content = "You have version " + cur + ".";
                    btnDownload = "Download the new version";
                    btnLater = "Remind me later";
                    btnSkip = "Skip this version";
                    break;
            }
        }

        /// <summary>
        /// Used only inside ShowFor, to carry the pressed button out of the click handlers.
        /// </summary>
        private enum Choice { Later, Download, Skip }
    }
}
