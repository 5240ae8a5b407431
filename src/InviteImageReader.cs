/*
 * Pulls one image, capped at 20 MB, out of a drop or clipboard data object by trying file paths,
 * encoded image formats, a bitmap, virtual file contents and inline HTML data in that order. The
 * bytes are then written to a temp file, re-encoded as a scaled PNG unless they are WebP. The
 * embedded InviteOcr script runs on that file in Windows PowerShell. Its text output must yield
 * exactly one 9-digit ID and one 4-digit password to form a ConnectionInvite. A separate dialog
 * shows an existing and an incoming file side by side and returns the user's choice as a
 * DialogResult.
 */
namespace JaldaRio;

using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using IDataObject=System.Windows.Forms.IDataObject;

sealed class FileCollisionDialog:Form{
    public FileCollisionDialog(string path,long existing,DateTime modified,long incoming,long? unixDate){
        Text="Hedefte aynı adlı dosya var";StartPosition=FormStartPosition.CenterParent;ClientSize=new(530,190);MinimizeBox=MaximizeBox=false;
        // Only values in the range DateTimeOffset.FromUnixTimeSeconds accepts are converted; null
        // or out-of-range input shows the fallback text instead of throwing.
        string incomingModified=unixDate is >=0 and <=253402300799?DateTimeOffset.FromUnixTimeSeconds(unixDate.Value).LocalDateTime.ToString("g"):"Bildirilmedi";
        var message=new Label{Dock=DockStyle.Fill,Padding=new(14),Text=$"{Path.GetFileName(path)}\n\nMevcut dosya   {existing:N0} bayt   ·   {modified.ToLocalTime():g}\nGelen dosya      {incoming:N0} bayt   ·   {incomingModified}"};
        var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=54,Padding=new(8)};
        foreach(var (text,result) in new[]{("Atla",DialogResult.Ignore),("Yeni adla kaydet",DialogResult.Abort),("Üzerine yaz",DialogResult.Retry)}){
            var button=new Button{Text=text,AutoSize=true,Height=32,DialogResult=result};actions.Controls.Add(button);
            // The first button returns Ignore for both Enter and Escape; the other two return
            // Abort and Retry, which callers must read as results.
            if(result==DialogResult.Ignore){AcceptButton=button;CancelButton=button;}
        }
        Controls.Add(message);Controls.Add(actions);
    }
}

static class InviteImageReader{
    /// <summary>
    /// The temp name carries a fresh GUID, and the finally block deletes the file whether
    /// recognition succeeds, fails or times out.
    /// </summary>
    internal static async Task<ConnectionInvite?> ReadAsync(byte[] image){
        var temporary=Path.Combine(Path.GetTempPath(),$"HehSuper-invite-{Guid.NewGuid():N}.png");
        try{
            await Task.Run(()=>Normalize(image,temporary)).ConfigureAwait(false);
            using var script=new StreamReader(typeof(InviteImageReader).Assembly.GetManifestResourceStream("InviteOcr")!);
            // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode, and the
            // script needs no command-line quoting.
            var encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(script.ReadToEnd()));
            var powerShell=Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe");
            var startInfo=new ProcessStartInfo(powerShell){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8};
            // The image path reaches the script through an environment variable, so it needs no
            // argument escaping.
            startInfo.Environment["HEH_INVITE_IMAGE"]=temporary;
            foreach(var argument in new[]{"-NoProfile","-NonInteractive","-EncodedCommand",encoded})startInfo.ArgumentList.Add(argument);
            using var process=Process.Start(startInfo)?? throw new IOException("Windows metin tanıma başlatılamadı.");
            // Both pipes are drained concurrently before waiting; reading only after exit could
            // stall once the child fills a pipe buffer.
            var output=process.StandardOutput.ReadToEndAsync();var errors=process.StandardError.ReadToEndAsync();
            // After 25 seconds WaitAsync throws TimeoutException; the process is killed if still
            // running, and InvalidOperationException covers one that exits in between.
            try{await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(25)).ConfigureAwait(false);}
            catch(TimeoutException){
                try{if(!process.HasExited)process.Kill();}catch(InvalidOperationException){}
                throw new IOException("Görseli okuma süresi doldu. Daha küçük bir ekran görüntüsü deneyin.");
            }
            var text=await output.ConfigureAwait(false);await errors.ConfigureAwait(false);
            // Exit code 2 means the recognition language is missing; any other nonzero code, or
            // output that does not parse, gives the generic error.
            if(process.ExitCode==2)throw new IOException("Windows metin tanıma dili bulunamadı. Türkçe veya İngilizce metin tanıma bileşenini etkinleştirin.");
            if(process.ExitCode!=0||Parse(text) is not{} invite)throw new IOException("Görselden tek bir ID ve parola okunamadı. Bu Bilgisayar bölümünün net bir görüntüsünü seçin.");
            return invite;
        }finally{
            try{File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}
        }
    }
    static void Normalize(byte[] image,string path){
        // WebP, a RIFF header with WEBP at offset 8, is written unchanged without decoding; other
        // formats go through GDI+.
        if(image.Length>=12&&image.AsSpan(0,4).SequenceEqual("RIFF"u8)&&image.AsSpan(8,4).SequenceEqual("WEBP"u8)){
            using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);stream.Write(image);return;
        }
        using var source=new MemoryStream(image,false);
        using var original=Image.FromStream(source,false,true);
        // The pixel count is computed as long so it cannot overflow int; above 40 million pixels
        // the image is refused before resampling.
        if((long)original.Width*original.Height>40_000_000)throw new IOException("Görselin çözünürlüğü çok büyük.");
        // The longer side becomes 3000 pixels, but never more than doubled: 1000x500 gives min(2,
        // 3)=2 and 2000x1000; 6000x4000 gives 0.5 and 3000x2000.
        var scale=Math.Min(2d,3000d/Math.Max(original.Width,original.Height));
        // Math.Max keeps each side at least one pixel, and clearing to white before drawing makes
        // transparent areas white in this alpha-less bitmap.
        using var scaled=new Bitmap(Math.Max(1,(int)(original.Width*scale)),Math.Max(1,(int)(original.Height*scale)),PixelFormat.Format32bppRgb);
        using(var graphics=Graphics.FromImage(scaled)){
            graphics.Clear(Color.White);
            graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(original,0,0,scaled.Width,scaled.Height);
        }
        using var destination=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        scaled.Save(destination,ImageFormat.Png);
    }
    internal static ConnectionInvite? Parse(string text){
        // Input over 32,768 characters returns null at once, bounding the regex work below.
        if(text.Length>32_768)return null;
        if(ConnectionInvite.TryParse(text,out var invite))return invite;
        // Collects distinct digit strings of the given length that follow a label, on the same
        // line or else at the start of the next line, with spaces and tabs removed: "ID: 123 456
        // 789" gives "123456789".
        static string[]? Find(string[] lines,string label,int length){
            var values=new HashSet<string>();
            // \b after the label means "IDEA" does not match the ID label.
            var labelExpression=new Regex("^(?:"+label+")\\b\\s*[:=]?\\s*",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            // The lookahead rejects longer runs, so with length 4 the text "12345" matches nothing
            // rather than "1234".
            var valueExpression=new Regex($"^[ \\t]*([0-9](?:[ \\t]*[0-9]){{{length-1}}})(?![ \\t]*[0-9])");
            for(var i=0;i<lines.Length;i++){
                var match=labelExpression.Match(lines[i]);
                if(!match.Success)continue;
                var value=valueExpression.Match(lines[i][match.Length..]);
                if(!value.Success&&i+1<lines.Length)value=valueExpression.Match(lines[i+1]);
                if(value.Success)values.Add(Regex.Replace(value.Groups[1].Value,@"[ \t]",""));
            }
            // With no labelled value, every standalone run of exactly that many digits anywhere in
            // the text becomes a candidate.
            return values.Count>0?values.ToArray():Regex.Matches(string.Join('\n',lines),$"(?<![0-9])[0-9]{{{length}}}(?![0-9])").Select(m=>m.Value).Distinct().ToArray();
        }
        // TrimEntries also strips the \r of CRLF output, and dropping empty lines makes "next
        // line" in Find the next non-empty one.
        var lines=text.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
        var ids=Find(lines,"ID(?:\\s+numara[n]?[ıi]z)?",9);
        var pins=Find(lines,"parola(?:n[ıi]z)?|şifre(?:n[ıi]z)?|sifre|password|PIN",4);
        // Repeats of one number count once, but two different candidates for either field make the
        // result null.
        return ids is{Length:1}&&pins is{Length:1}?new(ids[0],pins[0]):null;
    }
}

static class InviteImageSource{
    [DllImport("ole32.dll")]private static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    [DllImport("kernel32.dll")]private static extern nuint GlobalSize(nint handle);
    [DllImport("kernel32.dll")]private static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll")]private static extern bool GlobalUnlock(nint handle);
    /// <summary>
    /// Checked in this order; the first one present is read.
    /// </summary>
    static readonly string[] EncodedFormats={"PNG","image/png","image/jpeg","image/webp"};
    /// <summary>
    /// 20 MiB, that is 20,971,520 bytes.
    /// </summary>
    const int MaximumBytes=20*1024*1024;
    internal static bool CanRead(IDataObject data){
        if(data is null)return false;
        // COM data-object errors surface as ExternalException and make this return false instead
        // of throwing.
        try{return data.GetDataPresent(DataFormats.FileDrop)||data.GetDataPresent(DataFormats.Bitmap)||EncodedFormats.Any(format=>data.GetDataPresent(format,false))||data.GetDataPresent("FileGroupDescriptorW",false)||data.GetDataPresent("FileGroupDescriptor",false)||CanReadVirtualFile(data)||data.GetDataPresent(DataFormats.Html,false);}
        catch(ExternalException){return false;}
    }
    internal static byte[] Read(IDataObject data){
        if(data is null)throw new IOException("Bir ekran görüntüsü seçin.");
        if(data.GetData(DataFormats.FileDrop) is string[] paths){
            // Exactly one path is required; zero or several throw.
            if(paths.Length!=1)throw new IOException("Bir defada tek bir ekran görüntüsü bırakın.");
            return ReadFile(paths[0]);
        }
        foreach(var format in EncodedFormats)
            if(data.GetDataPresent(format,false)){
                // Read the requested native format first and fall back to .NET only when COM access is absent.
                if(data is System.Runtime.InteropServices.ComTypes.IDataObject native){
                    // lindex -1 asks for the whole data rather than one item.
                    var nativeFormat=FormatEtc(format,-1);
                    // If QueryGetData does not return S_OK (0), the loop tries the next format.
                    if(native.QueryGetData(ref nativeFormat)==0)return ReadNativeData(native,ref nativeFormat);
                } else if(data.GetData(format,false) is byte[] nativeBytes) return Validate(nativeBytes);
                else if(data.GetData(format,false) is Stream nativeStream) return ReadStream(nativeStream);
            }
        // The bitmap is re-encoded as PNG under the same 40-million-pixel limit as Normalize.
        if(data.GetData(DataFormats.Bitmap) is Image image){
            if((long)image.Width*image.Height>40_000_000)throw new IOException("Görselin çözünürlüğü çok büyük.");
            using var stream=new MemoryStream();image.Save(stream,ImageFormat.Png);return Validate(stream.ToArray());
        }
        if(CanReadVirtualFile(data)){
            // Index 0 selects the first file's contents.
            var format=FormatEtc("FileContents",0);return ReadNativeData((System.Runtime.InteropServices.ComTypes.IDataObject)data,ref format);
        }
        // HTML is scanned only below 41,943,040 characters with a 400 ms regex timeout, and only
        // the first data URI is decoded.
        if(data.GetData(DataFormats.Html,false) is string html&&html.Length<41_943_040&&Regex.Match(html,"data:image/(?:png|jpeg|jpg|bmp|gif|webp);base64,([A-Za-z0-9+/=]+)",RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(400))is{Success:true} encoded)
            return Validate(Convert.FromBase64String(encoded.Groups[1].Value));
        throw new IOException("Bu uygulama sürüklenen görselin dosyasını paylaşmıyor. Görseli kaydedip bu alana tıklayarak seçin veya görseli kopyalayıp Yapıştır ve bağlan’a basın.");
    }
    internal static byte[] ReadFile(string path){using var stream=File.OpenRead(path);return ReadStream(stream);}
    /// <summary>
    /// Seekable streams are size-checked up front and rewound; others are bounded by Append as
    /// bytes arrive.
    /// </summary>
    static byte[] ReadStream(Stream stream){
        if(stream.CanSeek){
            if(stream.Length>MaximumBytes)throw new IOException("En fazla 20 MB görsel kullanın.");
            stream.Position=0;
        }
        using var memory=new MemoryStream();
        var buffer=new byte[64*1024];int count;
        while((count=stream.Read(buffer,0,buffer.Length))>0)Append(memory,buffer,count);
        return Validate(memory.ToArray());
    }
    static byte[] Validate(byte[] bytes){
        if(bytes.Length==0)throw new IOException("Görsel dosyası boş.");
        if(bytes.Length>MaximumBytes)throw new IOException("En fazla 20 MB görsel kullanın.");
        return bytes;
    }
    static void Append(MemoryStream output,byte[] buffer,int count){
        // Throws once the running total would pass MaximumBytes, so an endless stream stops at 20
        // MB.
        if(count<0||count>buffer.Length||output.Length+count>MaximumBytes)throw new IOException("En fazla 20 MB görsel kullanın.");
        output.Write(buffer,0,count);
    }
    /// <summary>
    /// Uses the registered clipboard format id and accepts either an HGLOBAL or an IStream medium.
    /// </summary>
    static FORMATETC FormatEtc(string format,int index)=>new(){cfFormat=(short)DataFormats.GetFormat(format).Id,dwAspect=DVASPECT.DVASPECT_CONTENT,lindex=index,tymed=TYMED.TYMED_HGLOBAL|TYMED.TYMED_ISTREAM};
    static bool CanReadVirtualFile(IDataObject data){
        if(data is not System.Runtime.InteropServices.ComTypes.IDataObject native)return false;
        var format=FormatEtc("FileContents",0);
        return native.QueryGetData(ref format)==0;
    }
    static byte[] ReadNativeData(System.Runtime.InteropServices.ComTypes.IDataObject data,ref FORMATETC format){
        // The medium returned here belongs to this method and is always released in the outer
        // finally.
        data.GetData(ref format,out var medium);
        try{
            if(medium.tymed==TYMED.TYMED_HGLOBAL){
                var size=GlobalSize(medium.unionmember);
                // GlobalSize gives the allocation size, checked against the cap before copying, so
                // the int cast below cannot overflow.
                if(size==0||size>(nuint)MaximumBytes)throw new IOException("Sürüklenen görsel boş veya 20 MB sınırını aşıyor.");
                var source=GlobalLock(medium.unionmember);
                if(source==0)throw new IOException("Sürüklenen görsele erişilemedi.");
                try{
                    var buffer=new byte[(int)size];
                    Marshal.Copy(source,buffer,0,buffer.Length);
                    return buffer;
                }finally{GlobalUnlock(medium.unionmember);}
            }
            if(medium.tymed!=TYMED.TYMED_ISTREAM||medium.unionmember==0)throw new IOException("Görsel dosyası alınamadı.");
            // ReleaseComObject drops this wrapper's reference, while ReleaseStgMedium drops the
            // medium's own.
            var stream=(IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
            // Four unmanaged bytes receive the byte count from each IStream.Read.
            var pointer=Marshal.AllocCoTaskMem(4);
            try{
                using var memory=new MemoryStream();
                var buffer=new byte[64*1024];
                while(true){
                    stream.Read(buffer,buffer.Length,pointer);
                    int count=Marshal.ReadInt32(pointer);
                    // A zero count marks the end of the stream.
                    if(count==0)break;
                    Append(memory,buffer,count);
                }
                return Validate(memory.ToArray());
            }finally{Marshal.FreeCoTaskMem(pointer);Marshal.ReleaseComObject(stream);}
        }finally{ReleaseStgMedium(ref medium);}
    }
}
