/*
 * Provides two member dialogs built on StaffApiClient. The sign-up dialog creates a fresh client
 * for each attempt and calls Register with the entered fields. On success it exposes that client
 * through Session and closes with OK; on failure it disposes the client and shows the exception
 * message. The profile dialog reuses an existing client: it loads the profile once shown, saves
 * name, e-mail and phone, and changes the password after a local check. Both stack labelled inputs
 * in a scrolling top-down panel through the shared Add helper.
 */
namespace JaldaRio;

sealed class MemberRegistrationForm:Form
{
  readonly TextBox fullName,email,phone,company,user,password,confirmation;
  readonly Label status;
  /// <summary>
  /// Set while a registration call is running. It stops repeated clicks and, through the
  /// FormClosing handler, stops the form from closing mid-call.
  /// </summary>
  bool busy;
  /// <summary>
  /// Assigned only after Register succeeds, so it stays null unless the dialog ends with
  /// DialogResult.OK.
  /// </summary>
  public StaffApiClient? Session{get;private set;}
  public MemberRegistrationForm(string server)
  {
    fullName=new TextBox{Width=390,MaxLength=120};email=new TextBox{Width=390,MaxLength=254};phone=new TextBox{Width=390,MaxLength=32};
    company=new TextBox{Width=390,MaxLength=120};user=new TextBox{Width=390,MaxLength=60};
    password=new TextBox{Width=390,MaxLength=128,UseSystemPasswordChar=true};confirmation=new TextBox{Width=390,MaxLength=128,UseSystemPasswordChar=true};
    status=new Label{AutoSize=true,MaximumSize=new Size(400,0),ForeColor=Color.Firebrick};
    Text="Heh Süper · Üye ol "+Brand.VersionLabel;Icon=Brand.CreateIcon();Font=new Font("Segoe UI",10);BackColor=Brand.Background;
    // Height is the smaller of 760 and the work area minus 80. On an 800-pixel-high work area this
    // gives 720; AutoScroll on the panel handles any overflow.
    ClientSize=new Size(450,Math.Min(760,Screen.PrimaryScreen!.WorkingArea.Height-80));StartPosition=FormStartPosition.CenterParent;
    var root=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
    root.Controls.Add(new Label{Text="Yeni üyelik",AutoSize=true,Font=new Font(Font.FontFamily,20,FontStyle.Bold)});
    root.Controls.Add(new Label{Text="Firmanızın müşteri listesi diğer firmalardan ayrıdır. Mevcut firmaya katılım ve bağlantı lisansı admin tarafından tanımlanır.",AutoSize=true,MaximumSize=new Size(395,0)});
    Add(root,"Ad soyad",fullName);Add(root,"E-posta",email);Add(root,"Telefon (zorunlu)",phone);Add(root,"Firma adı (zorunlu)",company);Add(root,"Kullanıcı adı",user);Add(root,"Parola (en az 12 karakter)",password);Add(root,"Parola tekrar",confirmation);
    var submit=new Button{Text="Üye ol ve giriş yap",Width=390,Height=40,BackColor=Brand.Green,ForeColor=Color.White};
    submit.Click+=async(_,_)=>{if(busy)return;
      // Phone is the only field checked locally, and this happens before busy is set. It is
      // required, so one without any digit (an empty one too) is refused.
      if(!phone.Text.Any(char.IsAsciiDigit)){status.ForeColor=Color.Firebrick;status.Text="Geçerli bir telefon numarası girin.";return;}
      if(phone.Text.Any(c=>!char.IsAsciiDigit(c)&&!" +-()".Contains(c))){status.ForeColor=Color.Firebrick;status.Text="Telefon yalnızca rakam, boşluk ve + - ( ) içerebilir.";return;}
      // A new client is made for each attempt, so a failed one can be disposed without ever
      // becoming Session.
      busy=true;submit.Enabled=false;status.Text="";status.ForeColor=Color.Firebrick;var candidate=new StaffApiClient(server);
      try
      {
        // busy must be cleared before Close, or the FormClosing handler would cancel the close.
        if(password.Text!=confirmation.Text)throw new InvalidDataException("Parola tekrarı eşleşmiyor.");await candidate.Register(new(fullName.Text,email.Text,phone.Text,company.Text,user.Text,password.Text));Session=candidate;busy=false;DialogResult=DialogResult.OK;Close();
      }
      catch(Exception e)
      {
        // The IsDisposed check avoids touching the button after the form has been disposed.
        status.Text=e.Message;candidate.Dispose();busy=false;if(!IsDisposed)submit.Enabled=true;
      }};
    root.Controls.Add(submit);root.Controls.Add(status);Controls.Add(root);AcceptButton=submit;
    FormClosing+=(_,e)=>{if(busy)e.Cancel=true;};
  }

  /// <summary>
  /// Adds a label with a 10-pixel top margin, then the input, in flow order. The profile form
  /// reuses it.
  /// </summary>
  internal static void Add(FlowLayoutPanel root,string label,Control input)
  {root.Controls.Add(new Label{Text=label,AutoSize=true,Margin=new Padding(0,10,0,4)});root.Controls.Add(input);}
}

sealed class MemberProfileForm:Form
{
  public MemberProfileForm(StaffApiClient api)
  {
    Text="Profilim · "+api.UserName;Icon=Brand.CreateIcon();Font=new Font("Segoe UI",10);ClientSize=new Size(450,Math.Min(680,Screen.PrimaryScreen!.WorkingArea.Height-80));StartPosition=FormStartPosition.CenterParent;
    var root=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
    var name=new TextBox{Width=390,MaxLength=120};var email=new TextBox{Width=390,MaxLength=254};var phone=new TextBox{Width=390,MaxLength=32};var status=new Label{AutoSize=true,MaximumSize=new Size(390,0)};
    root.Controls.Add(new Label{Text="Firma: "+api.CompanyName,AutoSize=true});MemberRegistrationForm.Add(root,"Ad soyad",name);MemberRegistrationForm.Add(root,"E-posta",email);MemberRegistrationForm.Add(root,"Telefon",phone);
    var save=new Button{Text="Profili kaydet",Width=390,Height=35};
    // Sends all three fields exactly as typed, with no local checks. Until the Shown load fills
    // them, they are empty.
    save.Click+=async(_,_)=>{save.Enabled=false;try{await api.UpdateProfile(new MemberProfileEdit(name.Text,email.Text,phone.Text));status.Text="Profil kaydedildi.";}
      catch(Exception e){status.Text=e.Message;} finally {if(!IsDisposed)save.Enabled=true;}};
    root.Controls.Add(save);
    var current=new TextBox{Width=390,UseSystemPasswordChar=true,MaxLength=128};var next=new TextBox{Width=390,UseSystemPasswordChar=true,MaxLength=128};var confirmation=new TextBox{Width=390,UseSystemPasswordChar=true,MaxLength=128};
    MemberRegistrationForm.Add(root,"Mevcut parola",current);MemberRegistrationForm.Add(root,"Yeni parola (en az 12 karakter)",next);MemberRegistrationForm.Add(root,"Yeni parola tekrar",confirmation);
    var change=new Button{Text="Parolayı değiştir",Width=390,Height=35};
    // Rejects an 11-character password, or a mismatched confirmation, before any call is made. The
    // current password is not checked here.
    change.Click+=async(_,_)=>{if(next.Text.Length<12||next.Text!=confirmation.Text){status.Text="En az 12 karakterli ve eşleşen parola girin.";return;}change.Enabled=false;
      // The password boxes are cleared only after a successful change.
      try{await api.ChangePassword(new MemberPasswordEdit(current.Text,next.Text));current.Clear();next.Clear();confirmation.Clear();status.Text="Parola değiştirildi; diğer oturumlar kapatıldı.";}
      catch(Exception e){status.Text=e.Message;} finally {if(!IsDisposed)change.Enabled=true;}};
    root.Controls.Add(change);root.Controls.Add(status);Controls.Add(root);
    // Loads the profile after the form appears, and skips filling the fields if the form was
    // closed while waiting.
    Shown+=async(_,_)=>{try{var profile=await api.Profile();if(IsDisposed)return;name.Text=profile.FullName;email.Text=profile.Email;phone.Text=profile.Phone;}catch(Exception e){status.Text=e.Message;}};
  }
}
