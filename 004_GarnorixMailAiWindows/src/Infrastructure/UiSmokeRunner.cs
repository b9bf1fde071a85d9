using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Windows.ViewModels;

namespace Garnorix.MailAi.Windows.Infrastructure;

/// <summary>
/// UI scenario in the real window: finishes onboarding if it opens, then shows every section and
/// saves a screenshot of each to --screenshots. Runs on the UI thread.
/// </summary>
public sealed class UiSmokeRunner(MainWindow window, MainViewModel main, CoreServices core, StartupOptions options)
{
    public async Task<SmokeReport> RunAsync()
    {
        var steps = new List<SmokeStep>();
        string? failure = null;
        try
        {
            await Step("startup", async () =>
            {
                if (!await core.Onboarding.IsCompletedAsync())
                {
                    await WaitAsync(() => main.Overlay is OnboardingViewModel, "onboarding did not open");
                    await ((OnboardingViewModel)main.Overlay!).FinishCommand.ExecuteAsync(null);
                }

                await WaitAsync(() => main.Overlay is null && main.Mail.HasAccounts, "no mailbox after startup");
                return $"{main.Mail.Folders.Count} folder rows";
            });

            foreach (var section in Enum.GetValues<Section>())
            {
                await Step(section.ToString().ToLowerInvariant(), async () =>
                {
                    main.Navigate(section);
                    if (section == Section.Mail && main.Mail.Messages.FirstOrDefault() is { } first)
                    {
                        main.Mail.SelectedMessage = first;
                    }

                    // Lets the section load and render before the screenshot.
                    await Task.Delay(700);
                    // A section whose load failed shows an error banner; its text is the step's failure.
                    SmokeRunner.Require(main.BannerTone != "danger", main.BannerText);
                    return Capture(section.ToString().ToLowerInvariant());
                });
            }
        }
        catch (Exception)
        {
        }

        return new SmokeReport(failure == null, core.Options.Mode.ToString().ToLowerInvariant(),
            AppInfo.Current.Version, core.Paths.Root, steps, failure);

        // As in SmokeRunner: records the outcome and rethrows, so the first failure ends the run.
        async Task Step(string name, Func<Task<string>> action)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                steps.Add(new SmokeStep(name, true, await action(), watch.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                steps.Add(new SmokeStep(name, false, SecretRedactor.Describe(ex, 300), watch.ElapsedMilliseconds));
                failure ??= name + ": " + SecretRedactor.Describe(ex, 300);
                throw;
            }
        }
    }

    private static async Task WaitAsync(Func<bool> condition, string message)
    {
        for (var i = 0; !condition(); i++)
        {
            if (i == 300)
            {
                throw new TimeoutException(message);
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Saves the window content as a PNG when --screenshots was given and returns what it did.
    /// </summary>
    private string Capture(string name)
    {
        if (string.IsNullOrWhiteSpace(options.ScreenshotDirectory))
        {
            return "shown";
        }

        var content = (FrameworkElement)window.Content;
        content.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(options.ScreenshotDirectory);
        string path = Path.Combine(options.ScreenshotDirectory, name + ".png");
        using (var file = File.Create(path))
        {
            encoder.Save(file);
        }

        return "screenshot " + Path.GetFileName(path);
    }
}
