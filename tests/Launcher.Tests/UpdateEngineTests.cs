using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DarkOrbitDistribution;
using Xunit;
// UpdateEngine called in the order Launcher.Start calls it, in a temporary root, with the test's own signing key.
public class UpdateEngineTests:IDisposable{
 readonly string root=Path.Combine(Path.GetTempPath(),"launcher-test-"+Guid.NewGuid().ToString("N"));
 static readonly RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048);readonly JavaScriptSerializer json=new JavaScriptSerializer();
 readonly UpdateEngine engine;readonly Dictionary<string,byte[]> served=new Dictionary<string,byte[]>();HttpListener listener;
 public UpdateEngineTests(){Directory.CreateDirectory(root);engine=new UpdateEngine(root,rsa.ToXmlString(false));}
 public void Dispose(){listener?.Close();Directory.Delete(root,true);}
 static string Hash(byte[] data){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-",string.Empty).ToLowerInvariant();}
 // Writes a package of the given entries and returns the release that describes it, as the publisher signs it.
 Dictionary<string,object> Package(string version,string zip,Dictionary<string,string> entries=null,string url="https://updates.example/p.zip"){entries=entries??new Dictionary<string,string>{{"DarkOrbitClient.exe","client "+version},{"client_config.json","{}"}};var files=new Dictionary<string,string>();
  using(ZipArchive z=ZipFile.Open(zip,ZipArchiveMode.Create))foreach(var e in entries){using(StreamWriter w=new StreamWriter(z.CreateEntry(e.Key).Open()))w.Write(e.Value);files[e.Key]=Hash(Encoding.UTF8.GetBytes(e.Value));}
  byte[] data=File.ReadAllBytes(zip);return new Dictionary<string,object>{{"Version",version},{"PackageUrl",url},{"Sha256",Hash(data)},{"Size",data.LongLength},{"Notes",""},{"Files",files}};}
 string Sign(Dictionary<string,object> release){byte[] payload=Encoding.UTF8.GetBytes(json.Serialize(release));return json.Serialize(new Envelope{Payload=Convert.ToBase64String(payload),Signature=Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))});}
 // Verifies, installs and activates a package, as Launcher.Start does with the bundled one.
 Release Publish(string version){string zip=Path.Combine(root,version+".zip");string text=Sign(Package(version,zip));Release r=engine.Verify(text);engine.Install(zip,text);engine.Activate(r);return r;}
 // Serves the served paths on 127.0.0.1 and returns the base address.
 string Serve(){TcpListener free=new TcpListener(IPAddress.Loopback,0);free.Start();string prefix="http://127.0.0.1:"+((IPEndPoint)free.LocalEndpoint).Port+"/";free.Stop();
  listener=new HttpListener();listener.Prefixes.Add(prefix);listener.Start();
  Task.Run(async()=>{while(true){HttpListenerContext c=await listener.GetContextAsync();byte[] b=served[c.Request.Url.AbsolutePath];c.Response.ContentLength64=b.Length;c.Response.OutputStream.Write(b,0,b.Length);c.Response.Close();}});return prefix;}

 [Fact]public void FirstRunInstallsTheBundledPackage(){
  Installed installed=engine.Load();Assert.False(engine.ValidateInstalled(installed.Current));
  Release r=Publish("1.0.0.0");string folder="1.0.0.0-"+r.Sha256.Substring(0,12);string current=engine.Load().Current;
  Assert.Equal(folder,current);Assert.Equal(Path.Combine(root,"versions",folder,"DarkOrbitClient.exe"),engine.Executable(current));}

 [Fact]public async Task UpdateDownloadsAndActivatesTheNewerVersion(){
  Release old=Publish("1.0.0.0");string address=Serve();string zip=Path.Combine(root,"new.zip");
  served["/manifest.json"]=Encoding.UTF8.GetBytes(Sign(Package("1.0.1.0",zip,null,address+"p.zip")));served["/p.zip"]=File.ReadAllBytes(zip);
  string text=await engine.FetchManifest(address+"manifest.json");Release r=engine.Verify(text);var progress=new List<int>();string temp=Path.Combine(root,"download.part");
  await engine.Download(r,temp,progress.Add);Assert.Equal(100,progress.Last());
  engine.Install(temp,text);engine.Activate(r);Installed i=engine.Load();
  Assert.Equal(engine.Folder(r),i.Current);Assert.Equal(engine.Folder(old),i.Previous);}

 [Fact]public void RollbackMakesPreviousCurrentAndSkipsTheVersionLeft(){
  Release old=Publish("1.0.0.0");Release r=Publish("1.0.1.0");engine.Rollback();Installed i=engine.Load();
  Assert.Equal(engine.Folder(old),i.Current);Assert.Equal(engine.Folder(r),i.Previous);Assert.Equal("1.0.1.0",i.SkippedVersion);}

 [Fact]public void DamagedInstallIsMovedAsideAndInstalledAfresh(){
  string zip=Path.Combine(root,"p.zip");string text=Sign(Package("1.0.0.0",zip));string folder=engine.Install(zip,text);string dir=Path.Combine(root,"versions",folder);
  File.AppendAllText(Path.Combine(dir,"client_config.json"),"changed");Assert.False(engine.ValidateInstalled(folder));
  Assert.Equal(folder,engine.Install(zip,text));Assert.True(engine.ValidateInstalled(folder));
  Assert.Single(Directory.GetDirectories(Path.Combine(root,"versions"),folder+"-damaged-*"));}

 [Fact]public void VerifyRefusesBadSignaturesAndManifestsAgainstTheRules(){
  var edits=new Action<Dictionary<string,object>>[]{r=>r["Version"]="1.0.0",r=>r["Version"]="1.0.0.01",r=>r["Version"]="1.0.a.0",r=>r["Size"]=0,r=>r["Size"]=157286401L,
   r=>r["Sha256"]=((string)r["Sha256"]).ToUpperInvariant(),r=>((Dictionary<string,string>)r["Files"]).Remove("client_config.json"),r=>((Dictionary<string,string>)r["Files"])["other.txt"]=new string('0',64)};
  foreach(var edit in edits){var r=Package("1.0.0.0",Path.Combine(root,Guid.NewGuid()+".zip"));edit(r);Assert.Throws<InvalidDataException>(()=>engine.Verify(Sign(r)));}
  var e=json.Deserialize<Envelope>(Sign(Package("1.0.0.0",Path.Combine(root,"p.zip"))));e.Signature=Convert.ToBase64String(new byte[256]);
  Assert.Throws<InvalidDataException>(()=>engine.Verify(json.Serialize(e)));}

 [Fact]public void ValidateUrlAllowsHttpsAndLoopbackHttpOnly(){
  UpdateEngine.ValidateUrl("https://updates.example/m.json");UpdateEngine.ValidateUrl("http://127.0.0.1:8765/m.json");
  Assert.Throws<InvalidDataException>(()=>UpdateEngine.ValidateUrl("http://updates.example/m.json"));
  Assert.Throws<InvalidDataException>(()=>UpdateEngine.ValidateUrl("https://user:secret@updates.example/m.json"));}

 [Fact]public void InstallRefusesArchivesThatDifferFromTheManifestAndReusesAValidFolder(){
  string zip=Path.Combine(root,"p.zip");var release=Package("1.0.0.0",zip);File.AppendAllText(zip,"x");
  Assert.Throws<InvalidDataException>(()=>engine.Install(zip,Sign(release)));
  zip=Path.Combine(root,"missing.zip");release=Package("1.0.0.0",zip);((Dictionary<string,string>)release["Files"])["LEIA-ME.txt"]=new string('0',64);
  Assert.Throws<InvalidDataException>(()=>engine.Install(zip,Sign(release)));
  zip=Path.Combine(root,"unlisted.zip");release=Package("1.0.0.0",zip,new Dictionary<string,string>{{"DarkOrbitClient.exe","client"},{"client_config.json","{}"},{"other.txt","?"}});var files=(Dictionary<string,string>)release["Files"];files["LEIA-ME.txt"]=files["other.txt"];files.Remove("other.txt");
  Assert.Throws<InvalidDataException>(()=>engine.Install(zip,Sign(release)));
  zip=Path.Combine(root,"hash.zip");release=Package("1.0.0.0",zip);((Dictionary<string,string>)release["Files"])["client_config.json"]=new string('0',64);
  Assert.Throws<InvalidDataException>(()=>engine.Install(zip,Sign(release)));
  Assert.Empty(Directory.GetDirectories(Path.Combine(root,"versions")));
  zip=Path.Combine(root,"good.zip");string text=Sign(Package("1.0.0.0",zip));string folder=engine.Install(zip,text);
  string marker=Path.Combine(root,"versions",folder,"marker");File.WriteAllText(marker,"");
  Assert.Equal(folder,engine.Install(zip,text));Assert.True(File.Exists(marker));}

 [Fact]public void ActivateOfTheCurrentFolderKeepsPreviousAndRollbackWithoutPreviousChangesNothing(){
  Release first=Publish("1.0.0.0");string path=Path.Combine(root,"installed.json");string saved=File.ReadAllText(path);
  Assert.Throws<IOException>(()=>engine.Rollback());Assert.Equal(saved,File.ReadAllText(path));
  Release second=Publish("1.0.1.0");engine.Activate(second);Assert.Equal(engine.Folder(first),engine.Load().Previous);}

 [Fact]public void LoadOfAnUnreadableRecordGivesAnEmptyOne(){
  File.WriteAllText(Path.Combine(root,"installed.json"),"{not json");Assert.Null(engine.Load().Current);}

 [Fact]public async Task DownloadRefusesAResponseLongerOrShorterThanTheSignedSize(){
  string address=Serve();Release r=engine.Verify(Sign(Package("1.0.0.0",Path.Combine(root,"p.zip"),null,address+"p.zip")));
  foreach(var c in new[]{Tuple.Create(1,"Tamanho inesperado no download."),Tuple.Create(-1,"Download interrompido.")}){served["/p.zip"]=new byte[r.Size+c.Item1];
   Assert.Equal(c.Item2,(await Assert.ThrowsAsync<InvalidDataException>(()=>engine.Download(r,Path.Combine(root,"download.part"),p=>{}))).Message);}}
}
