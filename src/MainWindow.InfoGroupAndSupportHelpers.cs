/*
 * Builds collapsible label/value groups for the window's info panel. It also runs support
 * submissions and retries, reporting failures to a status text block and the log, and provides
 * helpers for finding the newest log subfolder, measuring disk usage, and formatting byte counts
 * and ages. Each group's open state lives in a caller-owned bool array: a header click flips that
 * slot and calls the caller's rebuild callback, so groups are recreated rather than toggled in
 * place. The support methods catch every exception from the service, so awaiting them does not
 * fault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using RalviTix.Services;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// idx must be a valid index into openState. Its value is read once here, so the returned
    /// visuals reflect the state only at build time.
    /// </summary>
    private static Border BuildInfoGroup(string title, string summary, List<(string Label, string Value)> rows, bool[] openState, int idx, Action rebuild)
    {
        bool isOpen = openState[idx];
        StackPanel headerText = new StackPanel
        {
            Spacing = 1.0
        };
        headerText.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.0,
            FontWeight = FontWeights.Medium
        });
        // The summary line is shown only while collapsed, standing in for the hidden rows.
        if (!isOpen)
        {
            headerText.Children.Add(new TextBlock
            {
                Text = summary,
                FontSize = 11.0,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        TextBlock chevron = new TextBlock
        {
            Text = (isOpen ? "▾" : "▸"),
            FontSize = 11.0,
            Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
        };
        Grid header = new Grid
        {
            Padding = new Thickness(10.0, 8.0, 10.0, 8.0)
        };
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        Grid.SetColumn(headerText, 0);
        Grid.SetColumn(chevron, 1);
        header.Children.Add(headerText);
        header.Children.Add(chevron);
        header.Background = (Brush)Application.Current.Resources["LayerFillColorDefaultBrush"];
        // The handler flips the shared array slot and relies on rebuild() to redraw. It never
        // changes the body's Visibility itself, so without a rebuild the click has no visible
        // effect.
        header.PointerPressed += delegate
        {
            openState[idx] = !openState[idx];
            rebuild();
        };
        // The body and its rows are built even when the group is closed; they are just collapsed.
        StackPanel body = new StackPanel
        {
            Spacing = 6.0,
            Padding = new Thickness(10.0, 6.0, 10.0, 10.0),
            Visibility = (isOpen ? Visibility.Visible : Visibility.Collapsed)
        };
        foreach (var (label, value) in rows)
        {
            // Each label gets a fixed 150-pixel column, and the value wraps in the remaining
            // width.
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(150.0)
            });
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            TextBlock labelText = new TextBlock
            {
                Text = label,
                FontSize = 11.0,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap
            };
            TextBlock valueText = new TextBlock
            {
                Text = value,
                FontSize = 11.0,
                FontWeight = FontWeights.Medium,
                TextWrapping = TextWrapping.Wrap
            };
            // Red applies when the value contains FAULT, ACTIVE, FAILED or ERROR in any letter
            // case, equals the localized Yes, or contains the localized singular fault word. The
            // dash and the localized None and No are excluded first. For example, "Active (2)"
            // uppercases to contain ACTIVE and turns red. A null value would throw here.
            string upper = value.ToUpperInvariant();
            if (value != "–" && value != Loc.Get("ValueNone") && value != Loc.Get("ValueNo") && (upper.Contains("FAULT") || upper.Contains("ACTIVE") || upper.Contains("FAILED") || upper.Contains("ERROR") || value == Loc.Get("ValueYes") || value.Contains(Loc.Get("ValueFaultSingular"))))
            {
                valueText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 200, 0, 0));
            }
            else if (value.EndsWith(" ⚠"))
            {
                valueText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 192, 112, 0));
            }
            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(valueText, 1);
            row.Children.Add(labelText);
            row.Children.Add(valueText);
            body.Children.Add(row);
        }
        StackPanel content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(body);
        return new Border
        {
            CornerRadius = new CornerRadius(8.0),
            BorderBrush = (Brush)Application.Current.Resources["ControlStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1.0),
            Child = content
        };
    }

    /// <summary>
    /// On success this touches nothing. Failures update the status text through the
    /// DispatcherQueue, because the continuation after the await may not run on the UI thread. The
    /// TryEnqueue result is discarded, so if the queue refuses, the status stays unchanged while
    /// the log entry is still written.
    /// </summary>
    private async Task RunSupportSubmissionAsync(SupportSubmissionService service, SupportSubmissionRequest request, TextBlock statusText)
    {
        try
        {
            await service.SubmitAsync(request, LogManager.LogDirectory, LogManager.CurrentLogFilePath);
        }
        catch (SupportSubmissionException ex)
        {
            _ = base.DispatcherQueue.TryEnqueue(delegate
            {
                statusText.Text = ex.Message;
                statusText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
            });
            AppendLog("[SUPPORT] Submission failed: " + ex.Message);
        }
        catch (Exception ex)
        {
            _ = base.DispatcherQueue.TryEnqueue(delegate
            {
                statusText.Text = string.Format(Loc.Get("UnexpectedErrorFormat"), ex.Message);
                statusText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
            });
            AppendLog($"[SUPPORT] Unexpected error: {ex}");
        }
    }

    /// <summary>
    /// Uses the same error-reporting pattern as the submission, but for re-creating the ticket,
    /// with separate log prefixes so retries can be told apart.
    /// </summary>
    private async Task RunSupportRetryAsync(SupportSubmissionService service, TextBlock statusText)
    {
        try
        {
            await service.RetryTicketCreationAsync();
        }
        catch (SupportSubmissionException ex)
        {
            _ = base.DispatcherQueue.TryEnqueue(delegate
            {
                statusText.Text = ex.Message;
                statusText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
            });
            AppendLog("[SUPPORT] Retry failed: " + ex.Message);
        }
        catch (Exception ex)
        {
            _ = base.DispatcherQueue.TryEnqueue(delegate
            {
                statusText.Text = string.Format(Loc.Get("UnexpectedErrorFormat"), ex.Message);
                statusText.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
            });
            AppendLog($"[SUPPORT] Unexpected retry error: {ex}");
        }
    }

    /// <summary>
    /// Adds at most one path: the subdirectory of LogDirectory/category with the newest last-write
    /// time. It adds nothing if the folder is missing or empty, and enumeration errors are
    /// swallowed. Among equal times, the first one enumerated wins because OrderByDescending is
    /// stable.
    /// </summary>
    private static void AddLatestSubfolderIfExists(List<string> paths, string category)
    {
        string path = Path.Combine(LogManager.LogDirectory, category);
        if (!Directory.Exists(path))
        {
            return;
        }
        try
        {
            string latest = Directory.EnumerateDirectories(path).OrderByDescending((string d) => new DirectoryInfo(d).LastWriteTimeUtc).FirstOrDefault();
            if (latest != null)
            {
                paths.Add(latest);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// For a file, returns its length. For a directory, returns the recursive sum of all file
    /// lengths, skipping files that cannot be read. Returns 0 for a missing path or when
    /// enumeration fails.
    /// </summary>
    private static long FileOrDirectorySize(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return new FileInfo(path).Length;
            }
            if (!Directory.Exists(path))
            {
                return 0L;
            }
            long total = 0L;
            // ToArray forces the whole enumeration to run inside the outer try, so a failure
            // partway through yields 0 instead of escaping.
            string[] files = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToArray();
            foreach (string file in files)
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch
                {
                }
            }
            return total;
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Uses binary units, with at most one decimal place. For example, 1536 gives "1.5 KB", 1048576
    /// gives "1 MB", and 1023 gives "1023 B". Negative values fall through to plain bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1073741824L)
        {
            return $"{(double)bytes / 1073741824.0:0.#} GB";
        }
        if (bytes >= 1048576L)
        {
            return $"{(double)bytes / 1048576.0:0.#} MB";
        }
        if (bytes >= 1024L)
        {
            return $"{(double)bytes / 1024.0:0.#} KB";
        }
        return $"{bytes} B";
    }

    /// <summary>
    /// Each unit is truncated toward zero, so 90 seconds gives "1m" and 36 hours gives "1d". A
    /// negative age passes the first test and prints negative seconds.
    /// </summary>
    private static string FormatAge(TimeSpan age)
    {
        if (age.TotalSeconds < 60.0)
        {
            return $"{(int)age.TotalSeconds}s";
        }
        if (age.TotalMinutes < 60.0)
        {
            return $"{(int)age.TotalMinutes}m";
        }
        if (age.TotalHours < 24.0)
        {
            return $"{(int)age.TotalHours}h";
        }
        return $"{(int)age.TotalDays}d";
    }
}
