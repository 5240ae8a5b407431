/*
 * Keeps the relay server address in a per-user text file and provides the dialog for adding or
 * editing a saved customer computer. Load reads the file, maps one fixed address to DefaultServer,
 * and returns only an acceptable WebSocket URL or null. Save writes the text as given.
 * CustomerEditor builds its fields, prefills them from the saved customer and then from a live
 * connection, and validates on Kaydet. It exposes the result through Value after DialogResult.OK.
 */
using System.Runtime.InteropServices;
namespace JaldaRio;
internal static class ConnectionPreferences
{
 public const string DefaultServer="wss://relay.example:4877/ws";
 static readonly string FilePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EvroNixRemote","portable-server.txt");
 public static string? Load()
 {
  // Only IO and access errors turn into null; other exceptions propagate to the caller.
  try
  {
   // A missing file yields null, meaning no address is stored.
   if(!File.Exists(FilePath))return null;
   string address=File.ReadAllText(FilePath).Trim();
   // The comparison ignores case and a trailing slash, so this address is answered with
   // DefaultServer whether or not it ends in a slash.
   if(string.Equals(address.TrimEnd('/'),"wss://203.0.113.10:4877/ws",StringComparison.OrdinalIgnoreCase))return DefaultServer;
   return Uri.TryCreate(address,UriKind.Absolute,out var uri)&&(uri.Scheme=="wss"||uri.Scheme=="ws"&&uri.IsLoopback)&&uri.UserInfo.Length==0&&uri.Query.Length==0&&uri.Fragment.Length==0?address:null;
  }
  catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){return null;}
 }
 public static void Save(string server){Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);File.WriteAllText(FilePath,server);}
}
internal sealed class CustomerEditor:Form
{
 /// <summary>
 /// Every text field is trimmed except the password. An empty password becomes null, which the
 /// label presents as keeping the stored one. The company Id is null when no company list was
 /// given.
 /// </summary>
 public CustomerEdit Value{get=>new CustomerEdit(name.Text.Trim(),group.Text.Trim(),deviceId.Text.Trim(),server.Text.Trim(),notes.Text.Trim(),favorite.Checked,password.Text.Length==0?null:password.Text,clearPassword.Checked,null,(company.SelectedItem as CompanyView)?.Id);}
 readonly TextBox name,group,deviceId,server,password,notes;
 readonly CheckBox favorite,clearPassword;readonly ComboBox company;
 /// <summary>
 /// The window height is the smaller of 730 and the working-area height minus 80. For example, a
 /// 768-pixel working area gives 688.
 /// </summary>
 public CustomerEditor(SavedCustomer? customer,string serverUrl,CustomerConnection? connection=null,CompanyView[]? companies=null,string? defaultTenant=null){name=new(){Width=420,MaxLength=120};group=new(){Width=420,MaxLength=80};deviceId=new(){Width=420,MaxLength=9};server=new(){Width=420};password=new(){Width=420,MaxLength=64,UseSystemPasswordChar=true};notes=new(){Width=420,Multiline=true,Height=70,MaxLength=2000};favorite=new(){Text="Favorilere ekle",AutoSize=true};clearPassword=new(){Text="Kayıtlı bağlantı parolasını kaldır",AutoSize=true};company=new(){Width=420,DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Label"};Text=customer is null?"Müşteri ekle":"Müşteriyi düzenle";Icon=Brand.CreateIcon();ClientSize=new(490,Math.Min(730,Screen.PrimaryScreen!.WorkingArea.Height-80));StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);BackColor=Brand.Background;
var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new(24),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
// The company list appears only when companies are given. Its selection prefers the customer's
// TenantId, then defaultTenant, then the first entry, and the list is disabled when there is only
// one entry. Kaydet requires a non-blank name, an untrimmed device ID of exactly nine ASCII
// digits, and the same server scheme rule as Load before closing with OK. A busy clipboard shows a
// retry message instead of throwing.
if(companies is{Length:>0}){company.Items.AddRange(companies.Cast<object>().ToArray());company.SelectedItem=companies.FirstOrDefault(c=>c.Id==(customer?.TenantId??defaultTenant))??companies[0];Add(panel,"Müşterinin ait olduğu firma",company);company.Enabled=companies.Length>1;}Add(panel,"Müşteri / bilgisayar adı",name);Add(panel,"Müşteri grubu / şube",group);Add(panel,"Bilgisayar ID (9 hane)",deviceId);Add(panel,"Bağlantı sunucusu",server);Add(panel,customer?.HasPassword==true?"Yeni bağlantı parolası (boş bırakırsanız korunur)":"Bağlantı parolası (isteğe bağlı)",password);var paste=new Button{Name="PasteCustomerInvite",Text="ID / parolayı yapıştır",Width=420,Height=32};paste.Click+=(_,_)=>{try{if(!Clipboard.ContainsText()||!ApplyInvite(Clipboard.GetText()))MessageBox.Show(this,"Panoda geçerli ID ve parola yok. Örnek: ID:111111111 Parola:1111");}catch(ExternalException){MessageBox.Show(this,"Pano meşgul; tekrar deneyin.");}};panel.Controls.Add(paste);panel.Controls.Add(new Label{Text="Sabit erişim izni verilmiş bilgisayarların parolasını kaydedin. Geçici parolalar değişebilir.",AutoSize=true,MaximumSize=new(420,0),ForeColor=Color.DimGray});if(customer?.HasPassword==true)panel.Controls.Add(clearPassword);Add(panel,"Notlar",notes);panel.Controls.Add(favorite);var save=new Button{Text="Kaydet",Width=180,Height=38,BackColor=Brand.Green,ForeColor=Color.White};save.Click+=(_,_)=>{if(name.Text.Trim().Length==0||deviceId.Text.Length!=9||!deviceId.Text.All(char.IsAsciiDigit)){MessageBox.Show(this,"Müşteri adı ve 9 haneli bilgisayar ID girin.");return;}if(!Uri.TryCreate(server.Text.Trim(),UriKind.Absolute,out var uri)||uri.Scheme!="wss"&&(uri.Scheme!="ws"||!uri.IsLoopback)){MessageBox.Show(this,"Geçerli bir bağlantı sunucusu girin.");return;}DialogResult=DialogResult.OK;Close();};
panel.Controls.Add(save);Controls.Add(panel);AcceptButton=save;
        // Fields are filled after the controls exist, and a new customer gets empty fields plus
        // serverUrl.
        name.Text=customer?.Name??"";group.Text=customer?.Group??"";deviceId.Text=customer?.DeviceId??"";server.Text=customer?.Server??serverUrl;notes.Text=customer?.Notes??"";favorite.Checked=customer?.Favorite??false;
      // A live connection overrides the device ID, server and password taken from the saved
      // record.
      if(connection is not null){deviceId.Text=connection.DeviceId;server.Text=connection.Server;password.Text=connection.Password;}}
 static void Add(FlowLayoutPanel panel,string label,Control field){panel.Controls.Add(new Label{Text=label,AutoSize=true,Margin=new(0,10,0,4)});panel.Controls.Add(field);}
 /// <summary>
 /// Unchecking the removal box keeps a pasted password from being paired with a request to delete
 /// the stored one. Text that does not parse returns false and changes nothing.
 /// </summary>
 internal bool ApplyInvite(string text){if(!ConnectionInvite.TryParse(text,out var invite))return false;deviceId.Text=invite.Id;password.Text=invite.Password;clearPassword.Checked=false;return true;}
}
