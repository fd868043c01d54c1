using System.Collections.Generic;
/** 
* 日志操作的帮助类 
* 需要log4net的支持 
* 
* BrabenoLog.Instance.Log("debug").Debug("Debug 测试"); 
* 
*/
using log4net;

// 基于 LOG4NET
namespace LogHelper
{
    /// <summary>
    /// Hands out one shared logger per name; each name's logger is created at most once and kept
    /// for the life of the instance.
    /// </summary>
    public sealed class BrabenoLog
    {
        // Singleton
        private static volatile BrabenoLog _instance;
        private static object syncRoot = new System.Object();

        /** <summary>
         * 批量写日志的对象
         * </summary>
         */
        private volatile Dictionary<string, ILog> _logs = new Dictionary<string, ILog>();

        private BrabenoLog() { }


        // 双检锁技术&& volatile
        public static BrabenoLog Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The second null check inside the lock stops two threads that both saw null
                    // from each building an instance.
                    lock (syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new BrabenoLog();
                        }
                    }
                }

                return _instance;
            }

        }

        /// <summary>
        /// Replaces the shared instance with a fresh one, so every cached logger is dropped and
        /// each name is fetched again on next use.
        /// </summary>
        public static void ZapInstance()
        {
            lock (syncRoot)
            {
                _instance = new BrabenoLog();
            }
        }

        /** 
         * 获取日志记录对象 
         * BrabenoLog.Instance.Log("debug").Debug("Debug 测试"); 
         */
        public ILog Log()
        {
            return this.Log("");
        }

        public ILog Log(string name)
        {
            // Null and empty names both map to the same "Default" logger.
            if (string.IsNullOrEmpty(name))
            {
                name = "Default";
            }
            // a 读的情况下，不加锁，保证速度 
            // b 写的情况下，加锁保证同步性，保证线程安全
            if (!_logs.ContainsKey(name))
            {
                // 写，加锁
                lock (syncRoot)
                {
                    // Checked again under the lock so two threads racing on a new name add it
                    // once; Add would throw on a duplicate key.
                    if (!_logs.ContainsKey(name))
                    {
                        // Readers take no lock, so a copy gets the new logger and then replaces
                        // the dictionary they read; a dictionary once published never changes.
                        Dictionary<string, ILog> logs = new Dictionary<string, ILog>(_logs);
                        logs.Add(name, this.CreateLogger(name));
                        _logs = logs;
                    }
                }
            }

            // Returns the cached logger.
            return _logs[name];
        }

        private ILog CreateLogger(string name)
        {
            return LogManager.GetLogger(name);
        }
    }
}
