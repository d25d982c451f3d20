/*
 * Keeps one launcher per install directory and brings a signed, versioned client up to date before
 * starting it. The mutex name comes from the first 16 hex digits of a SHA-256 hash of the
 * upper-cased base directory. The Launcher window first repairs a missing or invalid install from
 * the bundled package. It then either rolls back, or fetches a signed manifest, downloads the
 * package and installs it. Finally it starts the client and waits for it to exit. UpdateEngine
 * records the chosen folders in installed.json, and every step that reads a version folder checks
 * it again against its stored, signed release.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
namespace DarkOrbitDistribution{static class Program{[STAThread]static void Main(string[]args){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);string root=AppDomain.CurrentDomain.BaseDirectory;string id;using(SHA256 sha=SHA256.Create())id=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-",string.Empty).Substring(0,16);string name=@"Local\DarkOrbitDistribution-"+id;bool created;using(Mutex m=new Mutex(true,name,out created)){ if(!created){MessageBox.Show("O cliente já está aberto.","DarkOrbit");return;}Application.Run(new Launcher(root,Array.IndexOf(args,"--rollback")>=0));}}}
/// <summary>
/// Progress window that runs the whole update-then-launch sequence once and closes when the client
/// exits or an error is shown.
/// </summary>
sealed class Launcher:Form{
readonly string root;readonly bool rollback;readonly Label status=new Label();readonly ProgressBar progress=new ProgressBar();
/// <summary>
/// The sequence starts from Shown, so the status label and progress bar are visible before any file
/// or network work begins.
/// </summary>
public Launcher(string root,bool rollback){this.root=root;this.rollback=rollback;Text="DarkOrbit — Atualizações";ClientSize=new Size(540,160);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;BackColor=Color.FromArgb(7,15,28);ForeColor=Color.White;status.SetBounds(24,24,492,72);status.Text="Procurando atualizações...";status.Font=new Font("Segoe UI",12F);Controls.Add(status);progress.SetBounds(24,112,492,20);Controls.Add(progress);Shown+=async(s,e)=>await Start();}
async Task Start(){
 // The RSA public key used for every signature check is embedded in the assembly as an XML
 // resource.
 string key;using(Stream z=Assembly.GetExecutingAssembly().GetManifestResourceStream("DarkOrbitDistribution.PublicKey.xml"))using(StreamReader r=new StreamReader(z))key=r.ReadToEnd();
 UpdateEngine engine=new UpdateEngine(root,key);string temp=Path.Combine(root,"download.part");
 try{
  var installed=engine.Load();
  // On first run Current is null, which VersionPath rejects, so ValidateInstalled returns false
  // and the bundled package is installed.
  if(!engine.ValidateInstalled(installed.Current)){
   status.Text="Preparando o cliente...";
   string s=File.ReadAllText(Path.Combine(root,"bundled-manifest.json"));
   Release seed=engine.Verify(s);
   // Install checks the bundled envelope's signature again and requires the zip's size and SHA-256
   // to match it.
   engine.Install(Path.Combine(root,"bundled.zip"),s);
   engine.Activate(seed);
  }
  // The --rollback flag skips the network entirely; if no intact previous version exists, Rollback
  // throws and the outer handler shows the error.
  if(rollback){engine.Rollback();status.Text="Versão anterior recuperada.";}
  else{
   try{
    var serializer=new JavaScriptSerializer();
    var bootstrap=serializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(root,"bootstrap.json")));
    // bootstrap.json must be a flat string map with a ManifestUrl key; a missing key throws and
    // falls into the catch below.
    string text=await engine.FetchManifest(bootstrap["ManifestUrl"]);
    Release release=engine.Verify(text);installed=engine.Load();string old=installed.Current.Split('-')[0];
    if(new Version(release.Version)>new Version(old) && release.Version!=installed.SkippedVersion){
     status.Text="Nova atualização "+release.Version+". Baixando automaticamente...";
     // The callback receives the percent of the signed Size downloaded so far, from 0 to 100.
     await engine.Download(release,temp,p=>progress.Value=p);
     status.Text="Verificando e instalando a atualização...";
     // Extraction and hashing run off the UI thread; Activate then re-verifies the new folder
     // before it becomes current.
     await Task.Run(()=>engine.Install(temp,text));engine.Activate(release);
    }
   }catch(Exception){status.Text="Atualização indisponível. Abrindo a versão instalada...";await Task.Delay(1200);}
  }
  // Executable hashes the folder's files again, so a client modified after install is refused.
  installed=engine.Load();string executable=engine.Executable(installed.Current);
  Process process=Process.Start(new ProcessStartInfo{FileName=executable,WorkingDirectory=Path.GetDirectoryName(executable),UseShellExecute=false});
  // The hidden launcher keeps the mutex until the client exits, which blocks a second launcher for
  // that time.
  Hide();if(process!=null)await Task.Run(()=>process.WaitForExit());
  Close();
 }catch(Exception ex){MessageBox.Show(this,ex.Message+"\n\nExtraia novamente o ZIP completo do site se o problema continuar.","DarkOrbit",MessageBoxButtons.OK,MessageBoxIcon.Error);Close();}
 finally{try{if(File.Exists(temp))File.Delete(temp);}catch(IOException){}}
}}
/// <summary>
/// Release data is read only from a payload whose signature has been verified; Files maps each file
/// name to its lowercase SHA-256.
/// </summary>
public sealed class Release{public string Version{get;set;}public string PackageUrl{get;set;}public string Sha256{get;set;}public long Size{get;set;}public string Notes{get;set;}public Dictionary<string,string> Files{get;set;}}
/// <summary>
/// Payload is Base64 of UTF-8 JSON for a Release; Signature is Base64 of an RSA signature over
/// those exact bytes.
/// </summary>
public sealed class Envelope{public string Payload{get;set;}public string Signature{get;set;}}
/// <summary>
/// Current and Previous hold version folder names, not plain version numbers.
/// </summary>
public sealed class Installed{public string Current{get;set;}public string Previous{get;set;}public string SkippedVersion{get;set;}}
public sealed class UpdateEngine{readonly string root;readonly string publicKey;readonly JavaScriptSerializer json=new JavaScriptSerializer();
 /// <summary>
 /// MaxJsonLength of 1 MiB also caps how many bytes FetchManifest will accept.
 /// </summary>
 public UpdateEngine(string root,string publicKey){this.root=Path.GetFullPath(root);this.publicKey=publicKey;json.MaxJsonLength=1048576;}
 /// <summary>
 /// The signature is checked over the raw payload bytes before any of them is parsed as a Release.
 /// </summary>
 public Release Verify(string text){Envelope e=json.Deserialize<Envelope>(text);byte[] payload=Convert.FromBase64String(e.Payload);using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);
 if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(e.Signature)))throw new InvalidDataException("A assinatura da atualização é inválida.");}
 Release r=json.Deserialize<Release>(Encoding.UTF8.GetString(payload));Version v;if(!Version.TryParse(r.Version,out v)||v.Build<0||v.Revision<0||v.ToString()!=r.Version||r.Size<=0||r.Size>157286400||!IsHash(r.Sha256)||r.Files==null||!r.Files.ContainsKey("DarkOrbitClient.exe")||!r.Files.ContainsKey("client_config.json")||r.Files.Count>32)throw new InvalidDataException("Manifesto inválido.");
 ValidateUrl(r.PackageUrl);foreach(var pair in r.Files){if(!SafeFile(pair.Key)||!IsHash(pair.Value))throw new InvalidDataException("Arquivo inválido no manifesto.");}
 return r;}
 /// <summary>
 /// Only https is accepted, or plain http when the host is loopback, and URLs with user info are
 /// refused.
 /// </summary>
 public static void ValidateUrl(string value){Uri u;if(!Uri.TryCreate(value,UriKind.Absolute,out u)||!string.IsNullOrEmpty(u.UserInfo)||(u.Scheme!="https"&&(u.Scheme!="http"||!u.IsLoopback)))throw new InvalidDataException("É necessário um endereço HTTPS.");}
 static bool IsHash(string value){return value!=null&&Regex.IsMatch(value,"^[a-f0-9]{64}$");}
 /// <summary>
 /// Only these three file names may appear in a manifest or package.
 /// </summary>
 static bool SafeFile(string value){return value=="DarkOrbitClient.exe"||value=="client_config.json"||value=="LEIA-ME.txt";}
 /// <summary>
 /// Returns lowercase hex so the result compares directly with manifest hashes that pass IsHash.
 /// </summary>
 public static string Hash(string path){using(SHA256 sha=SHA256.Create())using(FileStream fs=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-",string.Empty).ToLowerInvariant();}
 /// <summary>
 /// Folder name combines the version with the first 12 hex digits of the package hash, so two
 /// different packages with the same version get separate folders.
 /// </summary>
 public string Folder(Release release){return release.Version+"-"+release.Sha256.Substring(0,12);}
 /// <summary>
 /// The pattern allows no separators or "..", so the result always stays under versions; a null
 /// folder is matched as "" and throws.
 /// </summary>
 string VersionPath(string folder){if(!Regex.IsMatch(folder??"","^[0-9]+\\.[0-9]+\\.[0-9]+\\.[0-9]+-[a-f0-9]{12}$"))throw new InvalidDataException("Instalação inválida.");return Path.Combine(root,"versions",folder);}
 /// <summary>
 /// A folder is intact only if its stored envelope verifies, the folder name it implies matches,
 /// and every listed file exists with the listed hash; any exception counts as not intact.
 /// </summary>
 public bool ValidateInstalled(string folder){try{string dir=VersionPath(folder);string text=File.ReadAllText(Path.Combine(dir,"release.json"));Release r=Verify(text);if(Folder(r)!=folder)return false;foreach(var pair in r.Files){string path=Path.Combine(dir,pair.Key);if(!File.Exists(path)||Hash(path)!=pair.Value)return false;}return true;}catch(Exception){return false;}}
 /// <summary>
 /// A missing, unreadable or malformed installed.json gives an empty Installed rather than an
 /// error.
 /// </summary>
 public Installed Load(){try{return json.Deserialize<Installed>(File.ReadAllText(Path.Combine(root,"installed.json")))??new Installed();}catch(IOException){return new Installed();}catch(ArgumentException){return new Installed();}}
 /// <summary>
 /// Writing to a .new file and then replacing or moving it means installed.json is never left
 /// half-written.
 /// </summary>
 public void Save(Installed installed){Directory.CreateDirectory(root);string path=Path.Combine(root,"installed.json");string temp=path+".new";File.WriteAllText(temp,json.Serialize(installed),new UTF8Encoding(false));if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
 /// <summary>
 /// Previous changes only when the current folder actually changes, so activating the same release
 /// twice keeps the older fallback.
 /// </summary>
 public void Activate(Release release){string folder=Folder(release);if(!ValidateInstalled(folder))throw new InvalidDataException("Instalação incompleta.");Installed i=Load();if(i.Current!=folder){i.Previous=i.Current;i.Current=folder;Save(i);}}
 public string Executable(string folder){if(!ValidateInstalled(folder))throw new InvalidDataException("A instalação não passou na verificação de integridade.");return Path.Combine(VersionPath(folder),"DarkOrbitClient.exe");}
 /// <summary>
 /// Swaps Current and Previous, and marks the abandoned version as skipped so the next normal start
 /// does not reinstall it.
 /// </summary>
 public void Rollback(){Installed i=Load();if(!ValidateInstalled(i.Previous))throw new IOException("Não existe uma versão anterior íntegra para recuperar.");string old=i.Current;i.SkippedVersion=(old??"").Split('-')[0];i.Current=i.Previous;i.Previous=old;Save(i);}
 /// <summary>
 /// The archive is checked against the signed size and hash before it is opened; an already-intact
 /// target folder is reused without extracting.
 /// </summary>
 public string Install(string archive,string envelopeText){Release release=Verify(envelopeText);if(new FileInfo(archive).Length!=release.Size||Hash(archive)!=release.Sha256)throw new InvalidDataException("O download está incompleto ou corrompido.");string folder=Folder(release);string target=VersionPath(folder);if(ValidateInstalled(folder))return folder;string staging=Path.Combine(root,"versions","staging-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
  // The entry count must equal the listed file count, and the set below rejects case-insensitive
  // duplicates, so every listed file must be present exactly once.
  try{using(ZipArchive zip=ZipFile.OpenRead(archive)){if(zip.Entries.Count!=release.Files.Count)throw new InvalidDataException("Pacote contém arquivos inesperados.");long total=0;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // Each entry's declared size is capped at 100 MiB and the running total at 250 MiB; each
   // extracted file is hashed before the next entry is read.
   foreach(ZipArchiveEntry item in zip.Entries){if(!release.Files.ContainsKey(item.FullName)||!SafeFile(item.FullName)||!seen.Add(item.FullName)||item.Length>104857600||(total+=item.Length)>262144000)throw new InvalidDataException("Conteúdo inválido no pacote.");string file=Path.Combine(staging,item.FullName);item.ExtractToFile(file);if(Hash(file)!=release.Files[item.FullName])throw new InvalidDataException("Arquivo corrompido na atualização.");}}
   // Storing the envelope beside the files lets ValidateInstalled verify the folder again on later
   // starts.
   File.WriteAllText(Path.Combine(staging,"release.json"),envelopeText,new UTF8Encoding(false));
   // A target folder that failed validation is renamed aside instead of deleted.
   if(Directory.Exists(target))Directory.Move(target,target+"-damaged-"+Guid.NewGuid().ToString("N"));
   // After this move the staging path no longer exists, so the finally block deletes staging only
   // when installation failed.
   Directory.Move(staging,target);
   return folder;
  }finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
 }
 /// <summary>
 /// Redirects and caching are disabled, the token aborts the request 10 seconds after it is
 /// created, and the body is refused once it would exceed 1 MiB.
 /// </summary>
 public async Task<string> FetchManifest(string url){ValidateUrl(url);HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);request.Timeout=10000;request.AllowAutoRedirect=false;request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);using(CancellationTokenSource timeout=new CancellationTokenSource(request.Timeout))using(timeout.Token.Register(request.Abort))using(WebResponse response=await request.GetResponseAsync())using(Stream stream=response.GetResponseStream())using(MemoryStream output=new MemoryStream()){byte[] buffer=new byte[8192];int read;while((read=await stream.ReadAsync(buffer,0,buffer.Length))>0){if(output.Length+read>json.MaxJsonLength)throw new InvalidDataException("Manifesto muito grande.");output.Write(buffer,0,read);}return Encoding.UTF8.GetString(output.ToArray());}}
 /// <summary>
 /// CancelAfter is reset before each read, so after the response arrives the request is aborted
 /// only if a single read stalls for 30 seconds. The download fails if it goes beyond or stops
 /// short of the signed Size. For example, 50 MiB of a 100 MiB package reports 50.
 /// </summary>
 public async Task Download(Release release,string target,Action<int> progress){ValidateUrl(release.PackageUrl);HttpWebRequest request=(HttpWebRequest)WebRequest.Create(release.PackageUrl);request.Timeout=15000;request.ReadWriteTimeout=30000;request.AllowAutoRedirect=false;using(CancellationTokenSource timeout=new CancellationTokenSource(request.Timeout))using(timeout.Token.Register(request.Abort))using(WebResponse response=await request.GetResponseAsync())using(Stream input=response.GetResponseStream())using(FileStream output=File.Create(target)){long total=0;byte[] buffer=new byte[65536];while(true){timeout.CancelAfter(request.ReadWriteTimeout);int read=await input.ReadAsync(buffer,0,buffer.Length);if(read==0)break;total+=read;if(total>release.Size)throw new InvalidDataException("Tamanho inesperado no download.");await output.WriteAsync(buffer,0,read);progress((int)(total*100/release.Size));}if(total!=release.Size)throw new InvalidDataException("Download interrompido.");}}
}}
