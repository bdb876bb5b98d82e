/*
 * Shows a launched game process's standard output and error in a text box, folding multi-line
 * log4j XML event records from standard output into single "[thread/level]: message" entries.
 * AttachToProcess wires the process events and starts asynchronous reading. Output lines pass
 * through AppendLog, which keeps XML across calls in the two buffer fields, and AppendTextToUi
 * posts every display update to the UI thread. On exit, the status indicator and labels turn grey
 * for code 0 or red otherwise. The remaining handlers copy or clear the log and drag, minimize or
 * close the window.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;
using System.Text.RegularExpressions;

namespace TorbeFen;

public partial class LogWindow : Window
{
    /// <summary>
    /// Counts appended entries rather than text lines, so a parsed multi-line record counts once;
    /// changed only on the UI thread.
    /// </summary>
    private int _lineCount;
    private Process? _gameProcess;
    private bool _isBufferingXml;
    private string _xmlBuffer = "";
    
    public LogWindow()
    {
        InitializeComponent();
    }

    public void AttachToProcess(Process process)
    {
        _gameProcess = process;

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) AppendLog(e.Data);
        };

        process.ErrorDataReceived += (_, e) =>
        {
            // Error lines are never log4j XML, so they skip the XML buffer and show at once.
            if (e.Data != null) AppendTextToUi($"[ERR] {e.Data}");
        };

        // Without this the Exited event is not raised.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Stays -1 if reading ExitCode throws, so that case is reported as a crash with
                // code -1.
                int code = -1;

                try
                {
                    code = process.ExitCode;
                }
                catch { }

                StatusIndicator.Background = code == 0
                    ? new SolidColorBrush(Color.Parse("#888888"))
                    : new SolidColorBrush(Color.Parse("#FF4444"));

                StatusLabel.Text = code == 0
                    ? "Game exited normally."
                    : $"Game crashed (exit code {code})";

                ExitCodeText.Text = $"Exit code: {code}";

                AppendTextToUi($"\n=== Game process exited with code {code} ===");
            });
        };
        
        // Every handler is subscribed before reading begins, so no line arrives unhandled; these
        // calls need the process started with redirected output and error.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Folds multi-line log4j XML event records into one readable entry; other lines pass through
    /// unchanged. Called from the output reader thread only, so the buffer fields have one writer.
    /// </summary>
    public void AppendLog(string line)
    {
        if (line.Contains("<log4j:Event"))
        {
            _isBufferingXml = true;
            _xmlBuffer = line;
            return;
        }

        if (_isBufferingXml)
        {
            _xmlBuffer += "\n" + line;
            
            if (line.Contains("</log4j:Event>"))
            {
                _isBufferingXml = false;
                string cleanLog = ParseLog4jXml(_xmlBuffer);
                if (!string.IsNullOrWhiteSpace(cleanLog))
                {
                    AppendTextToUi(cleanLog);
                }
            }
            return;
        }

        // A stray closing tag outside a record is dropped rather than displayed.
        if (line.Contains("</log4j:Event>")) return;

        AppendTextToUi(line);
    }

    private string ParseLog4jXml(string xml)
    {
        try
        {
            string level = "INFO";
            string thread = "main";
            string message = "";

            var lvlMatch = Regex.Match(xml, "level=\"([^\"]+)\"");
            if (lvlMatch.Success) level = lvlMatch.Groups[1].Value;

            var thrMatch = Regex.Match(xml, "thread=\"([^\"]+)\"");
            if (thrMatch.Success) thread = thrMatch.Groups[1].Value;

            var msgMatch = Regex.Match(xml, @"<log4j:Message><!\[CDATA\[(.*?)\]\]></log4j:Message>", RegexOptions.Singleline);
            if (msgMatch.Success) message = msgMatch.Groups[1].Value;

            var thrToken = Regex.Match(xml, @"<log4j:Throwable><!\[CDATA\[(.*?)\]\]></log4j:Throwable>", RegexOptions.Singleline);
            // With level="WARN", thread="Render thread" and message "Missing texture" this gives
            // "[Render thread/WARN]: Missing texture"; with no message, Trim leaves "[main/INFO]:"
            // from the defaults.
            string extra = $"[{thread}/{level}]: {message}".Trim();
            
            if (thrToken.Success)
            {
                // Each line of the throwable text is indented four spaces beneath the message.
                extra += "\n    " + thrToken.Groups[1].Value.Trim().Replace("\n", "\n    ");
            }

            return extra;
        }
        catch
        {
            // Any failure falls back to showing the raw buffered XML.
            return xml;
        }
    }

    private void AppendTextToUi(string text)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _lineCount++;
            LogTextBox.Text += text + "\n";
            LineCountText.Text = $"{_lineCount} lines";

            // Moving the caret to the end keeps the newest entry scrolled into view.
            LogTextBox.CaretIndex = LogTextBox.Text?.Length ?? 0;
        });
    }

    private async void CopyLogs_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
    
        // Nothing is copied when there is no clipboard or the log is empty.
        if (Clipboard != null && !string.IsNullOrEmpty(LogTextBox.Text))
        {
            await Clipboard.SetTextAsync(LogTextBox.Text);
        }
    }

    private void ClearLogs_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        LogTextBox.Text = "";
        // Reset with the text so the line count label matches the cleared box.
        _lineCount = 0;
        LineCountText.Text = "0 lines";
    }

    private void TopBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void Minimize_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        WindowState = WindowState.Minimized;
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        AudioHelper.PlayClick();
        Close();
    }
}
