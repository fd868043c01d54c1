/*
 * Picks a log file for each event by formatting the event through a pattern layout, rolls that
 * file into numbered backups once it grows past a size limit, then appends the rendered event to
 * it. Append turns the event into a full path, AdjustRoll renames old files, and WriteFile creates
 * the directory and appends. ActivateOptions has to run first so that the security context used
 * for impersonation is set. If FilePatternLayout is unset, each append fails and is reported to
 * the error handler.
 */
using System;
using System.IO;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Util;

namespace LogHelper
{
    public class RollingPatternFileAppender : AppenderSkeleton
    {
        private PatternLayout m_filePattern = null;
        private System.Text.Encoding m_encoding = System.Text.Encoding.Default;
        private SecurityContext m_securityContext;
        /// <summary>
        /// Size limit in bytes; a file is rolled only when its length is strictly greater than
        /// this.
        /// </summary>
        private long m_maxfilesize = 102400;
        /// <summary>
        /// How many numbered backups are kept; zero means an oversized file is deleted rather than
        /// kept.
        /// </summary>
        private int m_maxrolls = 1;

        public RollingPatternFileAppender()
        {
        }
        #region Public Instance Properties

        public PatternLayout FilePatternLayout
        {
            get { return m_filePattern; }
            set { m_filePattern = value; }
        }

        public System.Text.Encoding Encoding
        {
            get { return m_encoding; }
            set { m_encoding = value; }
        }

        public SecurityContext SecurityContext
        {
            get { return m_securityContext; }
            set { m_securityContext = value; }
        }

        public int MaxBackupRolls
        {
            get { return m_maxrolls; }
            set { m_maxrolls = value; }
        }

        public long MaximumFileSize
        {
            get { return m_maxfilesize; }
            set { m_maxfilesize = value; }
        }

        #endregion
        #region Implementation of IOptionHandler
        override public void ActivateOptions()
        {
            base.ActivateOptions();

            if (m_securityContext == null)
            {
                m_securityContext = SecurityContextProvider.DefaultProvider.CreateSecurityContext(this);
            }

        }
        #endregion

        #region override
        /// <summary>
        /// This method is called by the <see cref="AppenderSkeleton.DoAppend(LoggingEvent)"/> method.
        /// </summary>
        /// <param name="loggingEvent">The event to log.</param>
        override protected void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            string fullPath;

            try
            {
                StringWriter sw = new StringWriter();
                // The path is built from the event itself, so events can go to different files
                // depending on the pattern.
                m_filePattern.Format(sw, loggingEvent);
                fullPath = sw.ToString();
                fullPath = log4net.Util.SystemInfo.ConvertToFullPath(fullPath);
                // The roll must come before the write, so the new event starts the fresh file.
                this.AdjustRoll(fullPath);
                this.WriteFile(fullPath, loggingEvent);

            }
            catch (Exception ex)
            {
                ErrorHandler.Error("Failed to append to file", ex);
            }
        }
        #endregion
        #region Private methods

        private void AdjustRoll(string fileName)
        {
            using (SecurityContext.Impersonate(this))
            {

                FileInfo curFile = new FileInfo(fileName);
                // The size is checked before writing, so a file can pass the limit by the size of
                // one event before it rolls.
                if ((curFile.Exists == true) && (curFile.Length > m_maxfilesize))//如果备份文件大于指定的文件大小
                {
                    if (m_maxrolls == 0)
                    {
                        //回滚处理数量为零则说明不备份，即不产生文件名.1 文件.
                        File.Delete(fileName);//删除
                        return;
                    }
                    //先删除文件名为为xx.log.m_maxrolls的文件
                   File.Delete(fileName+"."+m_maxrolls);
                    //修改已有的xx.log.n文件，自动加1，即建一个新的文件名xx.log.n+1
                    for (int rolln = m_maxrolls - 1; rolln > 0; rolln--)
                    {
                        if (File.Exists(fileName + "." + rolln.ToString()))
                        {
                            File.Move(fileName + "." + rolln.ToString(), fileName + "." + (rolln+1).ToString());
                        }
                    }
                    //最后将xx.log改名为xx.log.1文件
                    File.Move(fileName, fileName + ".1");
                }
            }
        }

        private void WriteFile(string fullname, LoggingEvent loggingEvent)
        {
            FileStream fs = null;
            using (SecurityContext.Impersonate(this))
            {

                //创建目录
                string dirName = Path.GetDirectoryName(fullname);
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                // The file is opened for each event and closed after it, and FileShare.Read lets
                // other processes read it meanwhile.
                fs = new FileStream(fullname, FileMode.Append, FileAccess.Write, FileShare.Read);
            }
            if (fs != null)
            {
                using (StreamWriter sw = new StreamWriter(fs, m_encoding))
                {
                    this.RenderLoggingEvent(sw, loggingEvent);
                }
                fs.Close();
            }
        }
        #endregion
    }
}
