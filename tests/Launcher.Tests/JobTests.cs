using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using DarkOrbitDistribution;
using Xunit;
public class JobTests:IDisposable{
 readonly string root=Path.Combine(Path.GetTempPath(),"launcher-test-"+Guid.NewGuid().ToString("N"));
 readonly RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048);readonly JavaScriptSerializer json=new JavaScriptSerializer();
 readonly UpdateEngine engine;
 public JobTests(){Directory.CreateDirectory(root);engine=new UpdateEngine(root,rsa.ToXmlString(false));}
 public void Dispose(){rsa.Dispose();Directory.Delete(root,true);}
 static string Hash(byte[] data){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-",string.Empty).ToLowerInvariant();}
 // Writes a package of the given entries to zip and returns the release it describes, as the publisher signs it.
 Dictionary<string,object> Package(string version,string zip,Dictionary<string,string> entries=null){entries=entries??new Dictionary<string,string>{{"DarkOrbitClient.exe","client "+version},{"client_config.json","{}"}};var files=new Dictionary<string,string>();
  using(ZipArchive z=ZipFile.Open(zip,ZipArchiveMode.Create))foreach(var e in entries){using(StreamWriter w=new StreamWriter(z.CreateEntry(e.Key).Open()))w.Write(e.Value);files[e.Key]=Hash(Encoding.UTF8.GetBytes(e.Value));}
  byte[] data=File.ReadAllBytes(zip);return new Dictionary<string,object>{{"Version",version},{"PackageUrl","https://updates.example/p.zip"},{"Sha256",Hash(data)},{"Size",data.LongLength},{"Notes",""},{"Files",files}};}
 string Sign(Dictionary<string,object> release){byte[] payload=Encoding.UTF8.GetBytes(json.Serialize(release));return json.Serialize(new Envelope{Payload=Convert.ToBase64String(payload),Signature=Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))});}
 // Installs and activates a package as Launcher.Start does with the bundled one.
 Release Publish(string version){string zip=Path.Combine(root,version+".zip");string text=Sign(Package(version,zip));Release r=engine.Verify(text);engine.Install(zip,text);engine.Activate(r);return r;}

 [Fact]public void FirstRunInstallsTheBundledPackage(){
  Installed installed=engine.Load();Assert.False(engine.ValidateInstalled(installed.Current));
  Release r=Publish("1.0.0.0");string folder="1.0.0.0-"+r.Sha256.Substring(0,12);
  Assert.Equal(Path.Combine(root,"versions",folder,"DarkOrbitClient.exe"),engine.Executable(engine.Load().Current));
  Assert.Equal(folder,engine.Load().Current);}
}
