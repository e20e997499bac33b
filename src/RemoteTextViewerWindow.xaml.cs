/*
 * Shows a remote file in a read-only box, lets the user edit it in an external editor, and uploads
 * it back over SSH through SshRemoteFileService. On load, the file is downloaded to a temp path
 * unique to this window, read as UTF-8 and shown. The editor opens that same local copy, and
 * upload first reloads the box from it. The path stays fixed for the window's lifetime, so edits
 * saved in the editor carry over between editor launches until upload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace LorneRo;

public partial class RemoteTextViewerWindow : Window
{
    private readonly Services.SshRemoteFileService _fileService;
    private readonly string _host;
    private readonly int _port;
    private readonly string _userName;
    private readonly string _password;
    private readonly string _remotePath;
    private readonly string _editorPath;
    private readonly string _localPath;

    public RemoteTextViewerWindow(
        Services.SshRemoteFileService fileService,
        string host,
        int port,
        string userName,
        string password,
        string remotePath,
        string editorPath)
    {
        InitializeComponent();
        _fileService = fileService;
        _host = host;
        _port = port;
        _userName = userName;
        _password = password;
        _remotePath = remotePath;
        // A blank editor path falls back to notepad.exe.
        _editorPath = string.IsNullOrWhiteSpace(editorPath) ? "notepad.exe" : editorPath;
        // A GUID prefix without hyphens keeps windows that show files with the same name from
        // sharing one temp copy. The remote file name is passed through MakeSafeLocalFileName
        // first.
        _localPath = Path.Combine(Path.GetTempPath(), "VelraLin", $"{Guid.NewGuid():N}-{MainWindow.MakeSafeLocalFileName(Path.GetFileName(remotePath))}");
        FilePathText.Text = remotePath;

        // The download starts only once the window has loaded. LoadFileAsync catches its own
        // errors and shows them in the status text.
        Loaded += async (_, _) => await LoadFileAsync();
    }

    private async Task LoadFileAsync()
    {
        try
        {
            var directory = Path.GetDirectoryName(_localPath)!;
            // The temp subfolder may not exist yet, and CreateDirectory makes no change when it
            // already does.
            Directory.CreateDirectory(directory);
            await _fileService.DownloadFileAsync(_host, _port, _userName, _password, _remotePath, _localPath);
            ContentTextBox.Text = await File.ReadAllTextAsync(_localPath, Encoding.UTF8);
            StatusText.Text = "Read-only view. Open in editor to make changes, then choose Upload changes.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load file: " + ex.Message;
        }
    }

    private void OpenInEditorClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The local copy keeps edits saved from an earlier editor session. Only a missing copy
            // is recreated from the box text, without a BOM, before the editor opens.
            if (!File.Exists(_localPath))
            {
                File.WriteAllText(_localPath, ContentTextBox.Text, new UTF8Encoding(false));
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = _editorPath,
                Arguments = QuoteArgument(_localPath),
                UseShellExecute = false
            });
            StatusText.Text = "Edit and save the local file in your editor, then choose Upload changes.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open editor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void UploadChangesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The file saved by the editor takes precedence over the box text, and the box is
            // refreshed to show what will be sent. If the local file is missing, the box text is
            // written without a BOM and that is uploaded.
            if (File.Exists(_localPath))
            {
                ContentTextBox.Text = await File.ReadAllTextAsync(_localPath, Encoding.UTF8);
            }
            else
            {
                await File.WriteAllTextAsync(_localPath, ContentTextBox.Text, new UTF8Encoding(false));
            }

            await _fileService.UploadFileAsync(_host, _port, _userName, _password, _localPath, _remotePath);
            StatusText.Text = "Changes uploaded.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not upload file", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes with a backslash; for example, a"b
    /// becomes "a\"b".
    /// </summary>
    private static string QuoteArgument(string value) => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}
