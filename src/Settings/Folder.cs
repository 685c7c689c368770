/*
 * Lays out where the client keeps its files: a root under the user's Documents folder with
 * subfolders for worksheets, embedded documents, scanned images, photos and reports, plus cache
 * and temp folders under the current working directory. Initialization is meant to run first and
 * create the base folders. The path helpers then build per-student, per-day or timestamped paths
 * beneath them. Some helpers create their directory on demand and some leave that to the caller.
 */
using System;
using System.IO;
using NLog;

namespace privizo.WinApp.Settings
{
    public static class Folder
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 软件界面的名字
        /// </summary>
        public static string FolderPath => Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "单词教学宝");

        /// <summary>
        /// 电子学案目录
        /// </summary>
        public static string ExerciseFileFolder
        {
            get
            {
                // The first read with no saved value stores the default under the Documents root
                // and saves the settings, so later reads return the stored path even if
                // FolderPath's location changes.
                var path = Properties.Settings.Default.ExerciseFileFolder;
                if (string.IsNullOrEmpty(path))
                {
                    var exerciseFileFolder = Path.Combine(FolderPath, "电子学案");
                    Properties.Settings.Default.ExerciseFileFolder = exerciseFileFolder;
                    Properties.Settings.Default.Save();
                    return exerciseFileFolder;
                }
                else
                {
                    return path;
                }
            }
        }
        
        /// <summary>
        /// 学案文件夹名
        /// </summary>
        public static string ExerciseFolder => Path.Combine(FolderPath, "学案目录");
        /// <summary>
        /// 嵌入文件根目录
        /// </summary>
        public static string DocumentExerciseFolder => Path.Combine(FolderPath, "电子学案目录");
        /// <summary>
        /// 扫描图片文件夹名
        /// </summary>
        public static string ScanImageFolder => Path.Combine(FolderPath, "扫描页图片目录");

        /// <summary>
        /// 拍照图片文件夹名
        /// </summary>
        public static string PhoneImageFolder => Path.Combine(ScanImageFolder, "拍照存放");

        /// <summary>
        /// 扫描图片临时存放文件夹名
        /// </summary>
        public static string ScanImageTempFolder => Path.Combine(ScanImageFolder, "temp");

        /// <summary>
        /// 评估报告文件夹名
        /// </summary>
        public static string EvaluationFolder => Path.Combine(FolderPath, "学情报告");

        /// <summary>
        /// 缓存文件目录
        /// </summary>
        public static string CacheFolder
        {
            get
            {
                // This resolves against the current working directory, not the executable's
                // folder, so it moves if the process changes directory; the folder is created on
                // any access where it is missing.
                var folder = Path.Combine(Directory.GetCurrentDirectory(), "Cache");
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
        }

        /// <summary>
        /// 临时文件夹
        /// </summary>
        public static string TempFolder
        {
            get
            {
                var folder = Path.Combine(Directory.GetCurrentDirectory(), "Temp");
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
        }

        /// <summary>
        /// 初始化，创建基础文件夹
        /// </summary>
        public static void Initialization()
        {
            // Reading TempFolder here already creates it through its getter. ExerciseFileFolder,
            // DocumentExerciseFolder and CacheFolder are not in this list and are created only
            // when their own helpers run. DirectoryInfo.Create also makes missing parents, so the
            // list order is not required for nested entries.
            var folders = new string[]{
                FolderPath,
                ExerciseFolder,
                EvaluationFolder,
                ScanImageFolder,
                ScanImageTempFolder,
                PhoneImageFolder,
                TempFolder
            };
            foreach (var item in folders)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(item);
                if (!dirInfo.Exists)
                {
                    // A folder that cannot be created is logged and skipped, so the remaining
                    // folders are still attempted and no exception leaves this method.
                    try
                    {
                        dirInfo.Create();
                    }
                    catch (Exception ex)
                    {
                        logger.Error("创建目录出错：{0}\t{1}", item, ex.Message);
                    }
                }
            }

            try
            {
                // The old subfolder is removed only when it holds no files; a non-recursive Delete
                // throws if it still has subfolders, and that is caught and logged.
                var obsoleteFolder = Path.Combine(ScanImageFolder, "扫描存放");
                if (Directory.Exists(obsoleteFolder) && Directory.GetFiles(obsoleteFolder).Length == 0)
                {
                    Directory.Delete(obsoleteFolder);
                }
            }
            catch (Exception ex)
            {
                logger.Error("删除扫描存放文件夹错误：{0}", ex.Message);
            }
        }
        /// <summary>
        /// 获取学生学案文件夹的路径
        /// </summary>
        /// <param name="id"></param>
        /// <param name="studentName"></param>
        /// <returns></returns>
        public static string GetExerciseDir(int id, string studentName)
        {
            // The folder name joins name and id with a hash, so studentName "A" with id 12 gives
            // ExerciseFolder\A#12, and two students with the same name stay apart by id.
            var dir = Path.Combine(ExerciseFolder, $"{studentName}#{id}");
            return dir;
        }

        /// <summary>
        /// 获取电子学案文件夹的路径
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public static string GetDocumentExerciseDir(string folderName)
        {
            // Only the path is built here; nothing is created.
            var dir = Path.Combine(DocumentExerciseFolder, folderName);
            return dir;
        }

        /// <summary>
        /// 获取扫描后存放的文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetExerciseFilePath(int studentId, string studentName, string fileName)
        {
            // The student's folder is created if missing, but the file itself is not; the caller
            // writes to the returned path.
            var dirInfo = new DirectoryInfo(GetExerciseDir(studentId, studentName));
            if (!dirInfo.Exists)
                dirInfo.Create();
            
            var filePath = Path.Combine(dirInfo.FullName, fileName);

            return filePath;
        }

        /// <summary>
        /// 获取电子学案文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetDocumentExerciseFilePath(string folderName)
        {
            var dirInfo = new DirectoryInfo(GetDocumentExerciseDir(folderName));
            if (!dirInfo.Exists)
                dirInfo.Create();

            // This returns the directory's full path, not a file path, after making sure the
            // directory exists.
            return dirInfo.FullName;
        }

        /// <summary>
        /// 获取扫描后存放的文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetExerciseScanFilePath(string extension = ".jpg")
        {
            // The name is a 14-digit local timestamp to the second, so two calls in the same
            // second return the same path.
            var fileName = DateTime.Now.ToString("yyyyMMddHHmmss") + extension;
            var filePath = Path.Combine(Folder.ScanImageTempFolder, fileName);
            return filePath;
        }

        /// <summary>
        /// 返回自定义批改学案目录
        /// </summary>
        /// <returns></returns>
        public static string GetCustomExerciseDir()
        {
            // Each calendar day gets its own yyyyMMdd subfolder under ExerciseFileFolder, created
            // on first use.
            var folder = DateTime.Now.ToString("yyyyMMdd");
            var dir = Path.Combine(ExerciseFileFolder, folder);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// 获取评估报告文件路径
        /// </summary>
        /// <param name="studentName"></param>
        /// <param name="number"></param>
        /// <param name="reportName"></param>
        /// <returns></returns>
        public static string GetEvaluationReportFilePath(string studentName, string number, string reportName)
        {
            // For number "03", reportName "R" and studentName "A" this gives
            // EvaluationFolder\03-R-A.docx; the file is neither created nor checked for existence.
            var filePath = Path.Combine(EvaluationFolder, $"{number}-{reportName}-{studentName}.docx");
            return filePath;
        }
    }
}
