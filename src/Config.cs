/*
 * Builds file-system paths under the shared static FilePath root for product packages, contracts,
 * RSS pictures and template pictures. It also finds the newest numbered version folder under a
 * product's db, dwg and mx directories. Every path is plain string concatenation with "/"
 * separators, so FilePath must be assigned before any path method is called. The version lookups
 * scan subdirectory names and keep the largest one that parses as an int. When the folder is
 * missing, the db and dwg lookups throw, while the mx lookup returns -1. PicSave uses
 * GetRssPicPath and a temp folder to move a cached picture into place.
 */
using System;
using System.IO;


namespace Galrarix.Api
{
    public class Config
    {
        public static string FilePath
        {
            get; set;
        }
        public static string DownUrl
        {
            get; set;
        }
        public static string StepJson
        {
            get; set;
        }
        /// <summary>
        /// 判断SKU文档是否存在
        /// </summary>
		public static bool ExistPriceDB(string prodid)
		{
			// ProdSku.db sits directly under db, unlike the data.db that
			// ConfigRepository.ChangeToManualDB reads from inside a numbered version folder.
			string path = GetProdPath(prodid) + @"/db/ProdSku.db";

			return File.Exists(path);
		}
        public static string GetProdPath(string prodid)
        {
            // prodid needs at least six characters or Substring throws; for example "AB1234XYZ"
            // maps to FilePath/pkg/AB/1234/AB1234XYZ, with no trailing slash.
            string path = FilePath + @"/pkg/" + prodid.Substring(0, 2)
                + @"/" + prodid.Substring(2, 4) + @"/" + prodid;
            return path;
        }
        public static string GetContractPath(string orderId)
        {
            // orderId needs at least eight characters; "ABCD1234Z" maps to
            // FilePath/contract/ABCD/1234/ABCD1234Z/, and unlike GetProdPath the result ends with
            // a slash.
            string path = FilePath + @"/contract/" + orderId.Substring(0, 4)
                + @"/" + orderId.Substring(4, 4) + @"/" + orderId + @"/";
            return path;
        }
        public static int GetDbVersion(string prodid)
        {
            string path = Config.GetProdPath(prodid) + @"/db/";
            if (Directory.Exists(path))
            {
                string[] p_dirs = Directory.GetDirectories(path);
                // Folder names that are not integers are skipped, so folders "1", "3" and "old"
                // give 3. An existing db folder with no numeric subfolders gives 0 rather than an
                // error.
                int maxint = 0;
                foreach (string dir in p_dirs)
                {
                    string intstr = Path.GetFileName(dir);
                    int a = 0;
                    if (int.TryParse(intstr, out a))
                    {
                        if (a > maxint)
                        {
                            maxint = a;
                        }
                    }
                }
                return maxint;
            }
            else
            {
                // A missing db folder throws, so ConfigRepository.ChangeToManualDB and its
                // constructor pass this exception to their callers.
                throw new Exception("很抱歉，未找到可用的模型数据！");
            }
        }
        /// <summary>
        /// Runs the same largest-numeric-folder scan as GetDbVersion, over the dwg folder.
        /// </summary>
        public static int GetdwgVersion(string prodid)
        {
            string path = Config.GetProdPath(prodid) + @"/dwg/";
            if (Directory.Exists(path))
            {
                string[] p_dirs = Directory.GetDirectories(path);
                int maxint = 0;
                foreach (string dir in p_dirs)
                {
                    string intstr = Path.GetFileName(dir);
                    int a = 0;
                    if (int.TryParse(intstr, out a))
                    {
                        if (a > maxint)
                        {
                            maxint = a;
                        }
                    }
                }
                return maxint;
            }
            else
            {
                throw new Exception("很抱歉，未找到dwg数据文件！");
            }
        }
        public static int GetProdVersion(string prodid)
        {
            string path = Config.GetProdPath(prodid) + @"/mx/";
            if (Directory.Exists(path))
            {
                string[] p_dirs = Directory.GetDirectories(path);
                int maxint = 0;
                foreach (string dir in p_dirs)
                {
                    string intstr = Path.GetFileName(dir);
                    int a = 0;
                    if (int.TryParse(intstr, out a))
                    {
                        if (a > maxint)
                        {
                            maxint = a;
                        }
                    }
                }
                return maxint;
            }
            else
            {
                // Unlike the db and dwg scans, a missing mx folder returns -1 instead of throwing.
                return -1;
            }
        }
        public static string GetProdMxPath(string prodid)
        {
            int ver = GetProdVersion(prodid);
            // When mx is missing, ver is -1 and the resulting path ends in /mx/-1/.
            return GetProdPath(prodid) + @"/mx/" + ver + @"/";
        }
        public static string GetRssPicPath(int picID, int picType)
        {
            string path = FilePath + @"/Rss";
            // A picType other than 1 or 2 adds no subfolder, so the bucket sits directly under
            // Rss.
            switch (picType)
            {
                case 1:
                    path += @"/News";
                    break;
                case 2:
                    path += @"/Expo";
                    break;
            }
            // The decimal division lets Math.Ceiling round up to the next thousand: picID 1500
            // gives bucket 2000, 1000 gives 1000, and 1 gives 1000. For example, type 1 with ID
            // 1500 yields FilePath/Rss/News/2000/1500/.
            path += @"/" + Math.Ceiling((decimal)picID / 1000) * 1000 + @"/" + picID + @"/";
            return path;
        }

        public static string GetTempletPicPath(string TempletID, int CompID)
        {
            string path = FilePath + @"/Templet/" + TempletID+@"/Comp/";
            // Uses the same thousand-bucket rounding as GetRssPicPath: CompID 2001 goes under
            // 3000/2001/.
            path += Math.Ceiling((decimal)CompID / 1000) * 1000 + @"/" + CompID + @"/";
            return path;
        }

        public static void PicSave(string PicTempID, int ID, int Type)
        {
            string path = GetRssPicPath(ID, Type);//保存新图片路径
            string TempPath = FilePath + @"/Rss/Temp/" + PicTempID + ".jpg";//缓存图片路径
            DirectoryInfo dir = new DirectoryInfo(path);
            if(!dir.Exists)
            {
                dir.Create();
            }
            string NewFile = path + "logo.jpg";
            // The existing logo.jpg is deleted first because File.Move does not overwrite an
            // existing target file.
            if (File.Exists(NewFile))
            {
                File.Delete(NewFile);
            }
            if (File.Exists(TempPath))
            {
                File.Move(TempPath, NewFile);
            }
        }
    }
}
