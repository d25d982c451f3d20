// Stand-in for the update publisher. Usage: Publisher <version> <folder> <package url> <zip out> <manifest out>
// Packs the client files of <folder> into the ZIP and writes the signed manifest envelope for it. The private half
// of src/PublicKey.xml below is the stand-in publisher's own signing key.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
static class Publisher{
const string PrivateKey="<RSAKeyValue><Modulus>khSJIsOYPPRIT5hZ838QaxLf9BRaDBeYKTyw/bCc4iWCrSaOKh9Prpaj0OyMcfuh83b4ZukXCCMpjWMkLaRupwUYzfN42JgTrEImPzWMawTBw3ZjV55o+KgQZ7YzYyQrKJ1scwBfD2TJdM9jzKdJiDVPrcZhXqoWFBfoHmzcNy3PLknmpwf5MYxIWcvU0mCARQV2RhqKM6QYC3+GlNbE4YaT3PbjrdHHuArNbCBpw7vC70ZvazBWKWRbSoQHa2pGIzAyNwd3LHhRBvhrnkRB2Xju0tctxNAg5iC6eCu9djDQFlTPk4PfZidiMFp35a32YmjTI7srrYAymB6G38FhUQ==</Modulus><Exponent>AQAB</Exponent><P>qh0oGBklXOHOqosyop5vSglLdAoT1ZUWJ41XdPBrHkpY5KW0u0jIC9j38Fip8r1u7bqSfW3R/fDfaQYcRZCFhIGwuYx4MAQEuQJEtNV7OwLEb7guclIQ5ix3n61jW5+fKwqEblx9lqpR2BIy2L0PyfXkNwjQrq2OHUmuQ3p9CkE=</P><Q>29UUbqATl8r3DAg+0vp4J2OLWt+jowZAqap/FlztoiozGGS97r6i+LJlCQowH7C5fl6+Jz9uNrFczrIBTUf0y891T/9T15EqPuGIuBW/q4W21i4U6iOHEhvW0/mI+DAxBFvlJMDfp7oVu/MdbN2524DdCXrmzErnWHYZEC648xE=</Q><DP>faBWkaVQUE15n7x4QluaeCRxElq21w3odIEOyw8ZLB9fkktFMuHGyekLAPWZW+fFWc5kjDhj0ZLmidq3WjAmSfq0lfJEd8Ef87jXIGxfOu8KPi7YLhio3jKMjOEw9OLmWpTDw/SN0owpMNYPsru8QztRs8rQwY7t2nclODPmz4E=</DP><DQ>qfM/io7C1vUYrPqq5xywS3NPxv9iWKR61TB0c+t/44DQY6lulOZYw//W0HhJ4BYWMbY5N8p4AFx6LWm8S+y3OeG3BhOU0/DsQhTGR9q4hXgoc8jIboLs53kSSmp+E7HeE0qgChv6TIc2SkmXlBSOnT4wpCWZzJKT6/XRRot4fKE=</DQ><InverseQ>SnhLOBaeh4gESsTApdBd1qMraQx/PJuaFQOPDPLK2lyAZ463u5IaXGHoNjEpTdYHknfFRJYKobjG/JjsDQ0QyU2FIZR7wbeE58y6zDdNlGued8CVuOKlQOlYSs7Bs3wciA6ws5J3LKQowDG9iGyvripBdpDAEKySIQuLZW/VIFs=</InverseQ><D>kJLMamCEIgduLYBNvgRKXn4usWUW/ZK4YE+Vp24MxnBzVSSsXJnihZrHBDWohgKRdOCQ1WDpD3+lVy4Alz9+18Pema3WMx7HkZtiOPqpPx1VGzrm9MdtgnLq0Ynsb7lTEX5D38lFS3nnO7kpP1ltF+YTNpv4r/TLpxVGAB6jD+O/kzR1dWmGQlY33cSBK+NYwrHhpzjRKBeK+l3qWwYoIScc77o3SC26ClT7XjaEpsgMj/MTtUmcFSSvl+vYgbgFZNvzBgzr0yGfm4Oo0c531r9FWOaup6Wf5RpARkVpLWXCgnjgvNpcTNvkkooj3iT6xU9yePVOBM9cuQwMPnZUAQ==</D></RSAKeyValue>";
static void Main(string[]a){var files=new Dictionary<string,string>();
 if(File.Exists(a[3]))File.Delete(a[3]);
 using(ZipArchive zip=ZipFile.Open(a[3],ZipArchiveMode.Create))foreach(string name in new[]{"DarkOrbitClient.exe","client_config.json","LEIA-ME.txt"}){string path=Path.Combine(a[1],name);if(!File.Exists(path))continue;zip.CreateEntryFromFile(path,name);files[name]=Hash(File.ReadAllBytes(path));}
 var json=new JavaScriptSerializer();byte[] zipBytes=File.ReadAllBytes(a[3]);
 byte[] payload=Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string,object>{{"Version",a[0]},{"PackageUrl",a[2]},{"Sha256",Hash(zipBytes)},{"Size",zipBytes.LongLength},{"Notes","Versão "+a[0]},{"Files",files}}));
 using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(PrivateKey);
 File.WriteAllText(a[4],json.Serialize(new Dictionary<string,string>{{"Payload",Convert.ToBase64String(payload)},{"Signature",Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))}}),new UTF8Encoding(false));}}
static string Hash(byte[] data){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-",string.Empty).ToLowerInvariant();}
}
