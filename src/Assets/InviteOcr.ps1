# Reads the text of one invite screenshot with Windows' own text recognition (Windows.Media.Ocr)
# and prints it one recognized line per output line, UTF-8, for InviteImageReader to parse. The
# image path comes in HEH_INVITE_IMAGE. Exit code 2 means no recognition language is installed;
# any other failure ends the script with a nonzero code.
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
$null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
$null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
$null = [Windows.Globalization.Language, Windows.Globalization, ContentType = WindowsRuntime]

# Windows PowerShell cannot await WinRT operations itself; AsTask turns one into a Task to wait on.
$asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
    $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
function Await($operation, [Type]$type) {
    $task = $asTask.MakeGenericMethod($type).Invoke($null, @($operation))
    $null = $task.Wait(-1)
    $task.Result
}

# The user's own languages first, then the Turkish or English recognizer the error message names.
$engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
foreach ($tag in 'tr-TR', 'en-US') {
    if ($engine) { break }
    $language = New-Object Windows.Globalization.Language $tag
    if ([Windows.Media.Ocr.OcrEngine]::IsLanguageSupported($language)) { $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($language) }
}
if (-not $engine) { exit 2 }

$file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($env:HEH_INVITE_IMAGE)) ([Windows.Storage.StorageFile])
$stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
try {
    $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
    $bitmap = Await ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
    $result = Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
    # Written as UTF-8 bytes to the raw output stream: a hidden PowerShell has no console whose
    # code page could be switched to UTF-8.
    $text = [System.Text.Encoding]::UTF8.GetBytes((($result.Lines | ForEach-Object { $_.Text }) -join "`n") + "`n")
    $output = [Console]::OpenStandardOutput()
    $output.Write($text, 0, $text.Length)
    $output.Flush()
}
finally { $stream.Dispose() }
exit 0
