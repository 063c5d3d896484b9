/*
 * Installs a server manager from a zip archive embedded in the executable, but only after a pasted
 * license key passes offline checks. A key is the prefix MNMC1- followed by Base64 of an XML
 * license, which DecodeAndValidate parses, verifies against the embedded RSA public key and checks
 * for expiry and machine binding. Install runs that check first, then extracts the archive, writes
 * the license XML beside it and places a desktop shortcut. The same check can run without a window
 * through a command-line self-test.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace DravaRel {
 internal static class Program{
  [STAThread] static void Main(string[] args){
   // With exactly two arguments, the first being the switch, the second is a file path whose UTF-8
   // text is checked as a key; nothing is installed.
   if(args.Length==2&&args[0]=="--license-self-test"){
    string x,d;bool proof=SetupForm.DecodeAndValidate(File.ReadAllText(args[1],Encoding.UTF8),out x,out d);
    // On failure the reason follows the marker, and the exit code is 0 for a valid key and 1
    // otherwise.
    Console.WriteLine(proof?"SETUP_LICENSE_TEST_OK":"SETUP_LICENSE_TEST_FAILED "+d);
    Environment.Exit(proof?0:1);return;
   }
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SetupForm());
  }
 }
 class SetupForm:Form{
  /// <summary>
  /// Holds only the public RSA parameters, so it can verify signatures but not create them.
  /// </summary>
  const string PublicKey="<RSAKeyValue><Modulus>pVudpq7BGDUcmJYkqDWsEVAAOjjmJiuIBe6kro0A4fKMnpNDqkOQbpSqNlC6pThhxL2tm+VeHiZeJwO2kiNOyQw9b+yYK1rO1qwHAPzYyHaK8QDuLR9sJpQS/haJr6Tg9gcAtHyi2hanqKEDkcQf69p688ZN0xR8ALQJsIft5YdKo0f0lbtHgHq+yfD35H2uKI7G+ML8XdhtPLtsxUGsO/bFCIZs/vSNoAFogE591guiQIhMicfWMcimB7OlPt23mvgfZ+mlOJd7yUWfBIcInLZTf474oeyzi3Lz/wrf8HJkV4UWnO2KzduJBsYdAwuhjpx3A/snWZY+s9+wh053bEDelGCgec8neyd5NYtoPfr6hL3w4wjPzTX7exGjYpXfGqg/u/KmBNdleKTr1qLFzAKJG/jvCKp0vuKFEBn52/JKDvZos/zWw8S8UDTWZTO85GjTH97OyQXE6U2hupEYr13vzSNK2ev0jdGIpGsFavRoEtBu59OVtWG+Xfb5TPEt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  TextBox path,key;Label status;public SetupForm(){Text="VeldeTo Server Manager – Setup";Width=760;Height=610;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(12,18,28);ForeColor=Color.White;Font=new Font("Segoe UI",10);
   Label h=new Label();h.Text="VELDETO SERVER MANAGER";h.Font=new Font("Segoe UI",21,FontStyle.Bold);h.ForeColor=Color.FromArgb(0,210,255);h.Location=new Point(28,22);h.AutoSize=true;Controls.Add(h);
   Controls.Add(new Label{Text="Installation Version 3.0.0",Location=new Point(31,67),ForeColor=Color.FromArgb(150,165,185),AutoSize=true});
   // The folder defaults to a subfolder of the Program Files directory and can be edited or picked
   // with the browse button.
   Controls.Add(new Label{Text="Installationsordner",Location=new Point(30,120),AutoSize=true});path=new TextBox{Location=new Point(30,145),Width=600,Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"VeldeTo Server Manager")};Controls.Add(path);
   Button browse=new Button{Text="...",Location=new Point(645,143),Size=new Size(65,30)};browse.Click+=Browse;Controls.Add(browse);
   Controls.Add(new Label{Text="Lizenzschlüssel (Pflichtfeld)",Location=new Point(30,200),AutoSize=true});key=new TextBox{Location=new Point(30,228),Size=new Size(680,160),Multiline=true,ScrollBars=ScrollBars.Vertical};Controls.Add(key);
   // Pasting replaces the whole key box, and does nothing if the clipboard holds no text.
   Button paste=new Button{Text="AUS ZWISCHENABLAGE",Location=new Point(30,405),Size=new Size(220,38)};paste.Click+=(_,__)=>{if(Clipboard.ContainsText())key.Text=Clipboard.GetText();};Controls.Add(paste);
   Button install=new Button{Text="JETZT INSTALLIEREN",Location=new Point(475,405),Size=new Size(235,44),FlatStyle=FlatStyle.Flat,ForeColor=Color.FromArgb(42,219,126)};install.Click+=Install;Controls.Add(install);
   status=new Label{Text="Der Lizenzschlüssel wird vollständig offline geprüft.",Location=new Point(30,475),Size=new Size(680,55),ForeColor=Color.FromArgb(170,185,205)};Controls.Add(status);
  }
  void Browse(object s,EventArgs e){using(FolderBrowserDialog d=new FolderBrowserDialog()){if(d.ShowDialog()==DialogResult.OK)path.Text=d.SelectedPath;}}
  /// <summary>
  /// The key is checked before anything touches the disk, so an invalid key leaves no files behind.
  /// </summary>
  void Install(object s,EventArgs e){try{string xml,error;if(!DecodeAndValidate(key.Text,out xml,out error)){status.ForeColor=Color.FromArgb(255,100,115);status.Text=error;return;}
   if(string.IsNullOrWhiteSpace(path.Text))throw new InvalidOperationException("Bitte einen gültigen Installationsordner wählen.");
   // A drive root such as C:\ has only three characters and is rejected here; C:\a passes.
   string target=Path.GetFullPath(path.Text.Trim());if(target.Length<4)throw new InvalidOperationException("Bitte einen gültigen Installationsordner wählen.");
   // license.xml is written after extraction, so it overwrites any file of that name in the
   // archive, and it is written without a byte order mark.
   Directory.CreateDirectory(target);ExtractPayload(target);File.WriteAllText(Path.Combine(target,"license.xml"),xml,new UTF8Encoding(false));
   string exe=Path.Combine(target,"VeldeTo-Server-Manager.exe");CreateInternetShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"VeldeTo Server Manager.url"),exe);
   status.ForeColor=Color.FromArgb(42,219,126);status.Text="Installation abgeschlossen: "+target;
   if(MessageBox.Show("Installation erfolgreich.\n\nManager jetzt starten?","Fertig",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)System.Diagnostics.Process.Start(exe);
  }catch(Exception ex){status.ForeColor=Color.FromArgb(255,100,115);status.Text="Installation fehlgeschlagen: "+ex.Message;}}
  /// <summary>
  /// Every failure returns false with a user-facing message, and any exception becomes the generic
  /// damaged-key message; xml may be filled even when false is returned.
  /// </summary>
  public static bool DecodeAndValidate(string input,out string xml,out string error){xml="";error="";try{
   // Line breaks and spaces are removed so a key wrapped across lines still decodes; other
   // whitespace, such as tabs, stays and makes Base64 decoding fail.
   string cleaned=(input??"").Trim().Replace("\r","").Replace("\n","").Replace(" ","");
   // The prefix check ignores case, and Substring(6) then skips exactly these six characters.
   if(!cleaned.StartsWith("MNMC1-",StringComparison.OrdinalIgnoreCase)){error="Der Lizenzschlüssel muss mit MNMC1- beginnen.";return false;}
   xml=Encoding.UTF8.GetString(Convert.FromBase64String(cleaned.Substring(6)));XmlDocument doc=new XmlDocument();doc.LoadXml(xml);
   string[] keys={"LicenseId","Customer","Email","Edition","Issued","Expires","Updates","Machine"};string[] values=new string[keys.Length];
   // A missing element counts as an empty string rather than an error, so the signed text always
   // has eight fields.
   for(int i=0;i<keys.Length;i++){XmlNode n=doc.SelectSingleNode("/VeldeToLicense/"+keys[i]);values[i]=n==null?"":n.InnerText;}
   XmlNode sig=doc.SelectSingleNode("/VeldeToLicense/Signature");
   // The signed text is the eight values in this fixed order joined by newlines; reordering keys
   // would invalidate every issued key.
   string payload=string.Join("\n",values).Replace("\r","");
   bool ok;using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(PublicKey);
    // Verification hashes the UTF-8 bytes with SHA-256 and checks a PKCS#1 v1.5 signature.
    ok=rsa.VerifyData(Encoding.UTF8.GetBytes(payload),CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(sig==null?"":sig.InnerText));}
   if(!ok){error="Die digitale Signatur des Lizenzschlüssels ist ungültig.";return false;}
   DateTime expires;
   // Expires is field 5; because the test is today's UTC date being later, a key still passes on
   // its expiry day.
   if(!DateTime.TryParseExact(values[5],"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out expires)||DateTime.UtcNow.Date>expires){error="Der Lizenzschlüssel ist abgelaufen oder enthält kein gültiges Ablaufdatum.";return false;}
   // Only the TEST edition, compared without case, may lack a Machine value; every other edition
   // must be bound.
   if(!String.Equals(values[3],"TEST",StringComparison.OrdinalIgnoreCase)&&String.IsNullOrWhiteSpace(values[7])){error="Diese Lizenz ist nicht an einen PC gebunden und wurde aus Sicherheitsgründen gesperrt.";return false;}
   // Any Machine value given, including on TEST keys, must equal this PC's ID, ignoring case.
   if(!String.IsNullOrWhiteSpace(values[7])&&!String.Equals(values[7],GetMachineId(),StringComparison.OrdinalIgnoreCase)){error="Der Lizenzschlüssel wurde für einen anderen PC ausgestellt.";return false;}
   return true;
  }catch{error="Der Lizenzschlüssel ist beschädigt oder ungültig.";return false;}}
  static string GetMachineId(){
   // Renaming the PC, an OS version change or a different system folder yields a different ID and
   // breaks bound keys.
   string raw=Environment.MachineName+"|"+Environment.OSVersion.VersionString+"|"+Environment.SystemDirectory;
   // The hash becomes 64 hex characters once the dashes are removed, and the first 24 (12 bytes)
   // form the ID.
   using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-","").Substring(0,24);
  }
  /// <summary>
  /// The root ends in a separator so that a sibling folder sharing the target's name as a prefix
  /// does not pass the StartsWith check. An entry with an empty Name is a directory entry and only
  /// creates its folder.
  /// </summary>
  static void ExtractPayload(string target){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("ManagerPayload"))using(ZipArchive archive=new ZipArchive(s,ZipArchiveMode.Read)){string root=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;foreach(ZipArchiveEntry entry in archive.Entries){string destination=Path.GetFullPath(Path.Combine(target,entry.FullName));if(!destination.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Ungültiger Paketpfad.");if(String.IsNullOrEmpty(entry.Name)){Directory.CreateDirectory(destination);continue;}Directory.CreateDirectory(Path.GetDirectoryName(destination));using(Stream i=entry.Open()){using(FileStream o=File.Create(destination))i.CopyTo(o);}}}}
  /// <summary>
  /// Spaces are encoded as %20 so that the file URI stays one unbroken URL value in the shortcut
  /// file. The file is written in the system's ANSI code page, as Windows reads it, so umlauts in
  /// the path stay.
  /// </summary>
  static void CreateInternetShortcut(string shortcut,string executable){string uri="file:///"+executable.Replace("\\","/").Replace(" ","%20");File.WriteAllText(shortcut,"[InternetShortcut]\r\nURL="+uri+"\r\nIconFile="+executable+"\r\nIconIndex=0\r\n",Encoding.Default);}
 }
}
