/*
 * Runs Active Directory user synchronization on its own background thread, which the constructor
 * starts at once. Callers hand in a user selection through update(); the thread polls every 100
 * ms, and when a request is pending it builds a fresh security dataset, loads the selection into
 * it and synchronizes. It then publishes the result as securityManagerDto and notifies
 * RoleManager. update() and the sync step share one lock, so a new selection cannot be swapped in
 * mid-sync.
 */
using System;
using System.Collections;
using System.Threading;
using VideoOS.Central.Server.Managers;
using VideoOS.Central.Shared;
using VideoOS.Central.Shared.Command;
using VideoOS.Shared.ActiveDirectory;
using VideoOS.Shared.ActiveDirectory.DataSet;

namespace VideoOS.Central.Server
{
    class ActiveDirectoryUpdateThread
    {
        Thread thread;
        /// <summary>
        /// Static, so every instance shares this lock; update() blocks while any synchronization is
        /// running.
        /// </summary>
        private static object SyncRoot = new object();
        bool exit;
        bool requestUpdate;
        internal long lastUpdate;
        /// <summary>
        /// Null from update() until a later run finishes without throwing; after a failed sync it
        /// stays null.
        /// </summary>
        internal SecurityManagerDto securityManagerDto;
        private ArrayList userSelection;

        internal ActiveDirectoryUpdateThread()
        {
            thread = new Thread(new ThreadStart(run));
            thread.Name = "ActiveDirUpdateThread";
            thread.Start();
        }

        private void run()
        {
            while (!exit)
            {
                if (requestUpdate)
                {
                    SecurityDataset dataset = new SecurityDataset();
                    SecurityManager securityManager = new SecurityManager(dataset);
                    SecurityManagerDto securityManagerDto = new SecurityManagerDto(dataset);
                    VideoOS.Shared.ActiveDirectory.ActiveDirectory activeDirectory = new VideoOS.Shared.ActiveDirectory.ActiveDirectory(securityManager);
                    try
                    {
                        lock (SyncRoot)
                        {
                            // Cleared under the lock, so a selection that update() stores during
                            // this run asks for another one.
                            requestUpdate = false;
                            foreach (String[] user in userSelection)
                            {
                                // Each entry needs at least three strings, and only the exact text
                                // "True" enables the flag. A shorter entry throws, which is caught
                                // and logged below.
                                securityManager.ActiveDirectorySyncronizationItems.Add(Guid.NewGuid(), user[0], user[1], user[2].Equals("True"));
                            }
                            activeDirectory.Syncronize();
                            this.securityManagerDto = securityManagerDto;
                            RoleManager.Instance.reCheckAvailableUsers(userSelection);
                            RoleManager.Instance.lastModify = DateTime.Now.ToUniversalTime().Ticks;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("ADupdate", "user sync error:"+e.Message+" - "+e.StackTrace);
                    }

                    // Stamped after failures too, so it records the last attempt, not the last
                    // success.
                    lastUpdate = DateTime.Now.ToUniversalTime().Ticks;
                }
                // A request waits up to this interval before it is picked up.
                Thread.Sleep(100);
            }
        }

        internal void update(ArrayList userSelection)
        {
            lock (SyncRoot)
            {
                this.userSelection = userSelection;
                securityManagerDto = null;
                requestUpdate = true;
            }
        }

        internal void stop()
        {
            // The loop sees this only at its next check, after any running sync and sleep finish.
            exit = true;
        }
    }
}
