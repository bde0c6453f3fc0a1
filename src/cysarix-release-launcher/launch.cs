/*
 * Checks an RSA-signed manifest of SHA-256 file hashes against the files beside the executable. It
 * then requires the runtime folder to hold exactly the listed files and starts the bundled runtime
 * hidden, with a cleaned environment. Any failure lands in the catch and exits with 12. With the
 * lone --verify-only argument, the program returns 0 after checking and shows no dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class Launch
{
    private static string Pub="<RSAKeyValue><Modulus>snuvwKpZrbs11t6wPgDElbAb7pKWLGhHTDrIdvMI5ELzwvaCFRLoqvwc2sZTpVlu4fdQmASnYWeMCVG2qitS7/HS+mNl/7GhlxxGCVph/W5KPgjVWQ9Obo62KkhEO8CfGDhlz0ZHGy2quRt1cYVXbQDm3gWUVn+MyP5ycVyWNP2ZfnHiGcRlXTuNruhR39KP0T6muJ1rLVGGiehyil1ay1uPr2Hg/cLZa3H7BgRw2+OV1Jo/deBxXsiJUKh6KKiGlMh9pGZMYH4piYcQbFPqI4OwK1F693ENNrTbKSZLzjhd4F0fGgHKCe6mTJNLeaW3LGcKp/MVjqJaOd5bJN8YDEr/OcAY/2PSnyAob1ubZWHoXud+ZtfGtmHdopTwWGeF3V5hjo+BbuVyDLU04NHiClnL75LJA+8P4EQqLLB3+0cdnHJtq+/wGzYRvcAQoOnk/oJxQRpILghC4u6zPHUlLWfdkQu4Q0WV84TWocE+vZURHy8C0Jb2fZO02F8eg/7d</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    [STAThread]
    private static int Main(string[] args)
    {
        // Only a single exact argument counts; other arguments are still verified, then rejected
        // further down.
        bool verifyOnly=args.Length==1&&args[0]=="--verify-only";
        try
        {
            string baseDir=AppDomain.CurrentDomain.BaseDirectory;byte[] manifest=File.ReadAllBytes(Path.Combine(baseDir,"integrity.manifest"));
            // Verifies a PKCS#1 v1.5 SHA-256 signature over the raw manifest bytes, and the
            // imported key is not persisted to a key container.
            using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(Pub);if(!rsa.VerifyData(manifest,CryptoConfig.MapNameToOID("SHA256"),File.ReadAllBytes(Path.Combine(baseDir,"integrity.sig")))){throw new Exception("签名无效");}}
            var seen=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(string line in Encoding.UTF8.GetString(manifest).Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries))
            {
                // Each line is 64 lowercase hex digits, two separator characters, then a path
                // relative to the base folder, so at least 67 characters.
                if(line.Length<67)throw new Exception("清单无效");
                string rel=line.Substring(66),path=Path.GetFullPath(Path.Combine(baseDir,rel));
                // Resolved paths must stay under the base folder, so an entry like ..\x is
                // rejected.
                if(!path.StartsWith(Path.GetFullPath(baseDir),StringComparison.OrdinalIgnoreCase))throw new Exception("路径无效");
                if(!seen.Add(path))throw new Exception("清单重复");
                using(SHA256 sha=SHA256.Create())using(FileStream f=File.OpenRead(path)){string actual=BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();if(actual!=line.Substring(0,64))throw new Exception("文件已被修改");}
            }
            string[] files=Directory.GetFiles(Path.Combine(baseDir,"runtime"),"*",SearchOption.AllDirectories);
            // Equal counts plus every runtime file being listed make the sets identical: a 3-file
            // manifest against 4 runtime files fails here.
            if(files.Length!=seen.Count)throw new Exception("运行目录出现额外文件");
            foreach(string f in files)if(!seen.Contains(Path.GetFullPath(f)))throw new Exception("运行文件未签名");
            if(verifyOnly)return 0;
            if(args.Length!=0)throw new Exception("不支持启动参数");
            // The folder is created first because it serves as the child's working and temporary
            // folder.
            string work=Path.Combine(Directory.Exists("E:\\")?"E:\\ai":Path.Combine(baseDir,"cysarix-data"),"temp","cysarix-api-release");Directory.CreateDirectory(work);
            ProcessStartInfo si=new ProcessStartInfo(Path.Combine(baseDir,"runtime","electron.exe"));
            si.WorkingDirectory=work;si.UseShellExecute=false;si.CreateNoWindow=true;si.WindowStyle=ProcessWindowStyle.Hidden;
            // The child inherits this environment, so these overrides and removals apply only to
            // it.
            si.EnvironmentVariables["TEMP"]=work;si.EnvironmentVariables["TMP"]=work;
            foreach(string n in new[]{"ELECTRON_RUN_AS_NODE","ELECTRON_NO_ASAR","NODE_OPTIONS","NODE_PATH","CYSARIX_API_QA","CYSARIX_QA_RUN","CYSARIX_QA_TAG","CYSARIX_API_QA_TAG"})si.EnvironmentVariables.Remove(n);
            Process.Start(si);
            return 0;
        }
        catch(Exception ex)
        {
            if(!verifyOnly)MessageBox.Show("程序完整性验证或启动失败。请重新解压官方完整包，并检查运行数据目录写入权限。诊断："+ex.Message,"cysarix 黑金版");
            return 12;
        }
    }
}
