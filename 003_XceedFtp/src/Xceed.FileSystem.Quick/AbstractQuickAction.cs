/*
 * Gives quick-action classes shared helpers that turn paths and wildcard filters into file lists,
 * delete matching files, and keep per-event user data. GetFolderContents lists files and hands
 * each one to the subclass's OnGetFolderContentItemFound, which wraps it as an item.
 * CreateItemListFromPaths and RemoveFiles split each path into a parent folder and a file-name
 * mask, find that parent on disk or under a given folder, and ask it for matching files. The
 * user-data list is shared state keyed by event name and lasts until ResetUserData clears it.
 */
namespace Xceed.FileSystem.Quick {
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public abstract class AbstractQuickAction {
        /// <summary>
        /// Keyed by event name. SortedList keeps keys unique, so a second AddUserData with the same
        /// name throws instead of replacing the entry.
        /// </summary>
        protected System.Collections.Generic.SortedList<string, object[]> m_userDataList = new System.Collections.Generic.SortedList<string, object[]>();
        protected AbstractQuickAction() {
        }
        /// <summary>
        /// Called once per file found by GetFolderContents, in the order GetFiles returned them.
        /// Whatever it returns, null included, goes into the result array.
        /// </summary>
        protected abstract AbstractQuickActionItem OnGetFolderContentItemFound(FileSystemItem fileSystemItem);
        public AbstractQuickActionItem[] GetFolderContents(AbstractFolder folderToList, bool recursive, params string[] filters) {
            System.Collections.Generic.List<AbstractQuickActionItem> itemList = new System.Collections.Generic.List<AbstractQuickActionItem>();
            AbstractFile[] fileArray = null;
            // Two or more masks are merged into one OrFilter, so a file matching any of them is
            // kept. Null, zero or one mask goes to GetFiles unchanged.
            if ((filters != null) && (filters.Length > 1)) {
                fileArray = folderToList.GetFiles(recursive, new OrFilter(filters));
            } else {
                fileArray = folderToList.GetFiles(recursive, filters);
            }
            foreach (AbstractFile file in fileArray) itemList.Add(OnGetFolderContentItemFound(file));
            return itemList.ToArray();
        }
        public System.Collections.Generic.List<FileSystemItem> CreateItemListFromPaths(AbstractFolder sourceParentFolder, bool isFromLocalDisk, string[] filePaths, bool recursive, Filter notFilter) {
            System.Collections.Generic.List<FileSystemItem> itemList = new System.Collections.Generic.List<FileSystemItem>();
            foreach (string filePath in filePaths) {
                if (string.IsNullOrEmpty(filePath)) {
                    // Any null or empty entry stops the whole call, and files already found for
                    // earlier paths are discarded with the list.
                    throw new System.NullReferenceException("A null or empty file path was detected");
                }
                string parentFolderName = string.Empty;
                try {
                    parentFolderName = System.IO.Path.GetDirectoryName(filePath);
                }
                catch (System.IO.PathTooLongException err) {
                    throw new FileSystemIOException("The parent folder full name is too long for item : " + filePath, null, err);
                }
                string fileName = System.IO.Path.GetFileName(filePath);
                // A bare name such as "a.txt" has no directory part. On disk it means the current
                // directory; remotely it means the root of sourceParentFolder.
                if (string.IsNullOrEmpty(parentFolderName)) {
                    if (isFromLocalDisk) {
                        parentFolderName = ".";
                    } else {
                        parentFolderName = System.IO.Path.DirectorySeparatorChar.ToString();
                    }
                }
                if (string.IsNullOrEmpty(fileName)) {
                    fileName = "*";
                }
                AbstractFolder parentFolder = null;
                if (isFromLocalDisk) {
                    try {
                        parentFolder = new DiskFolder(System.IO.Path.GetFullPath(parentFolderName));
                    }
                    catch (System.IO.PathTooLongException err) {
                        throw new FileSystemIOException("The parent folder full name is too long for item : " + parentFolderName, null, err);
                    }
                } else {
                    // A lone separator means the source folder itself, so no GetFolder lookup is
                    // made.
                    if ((parentFolderName == System.IO.Path.DirectorySeparatorChar.ToString()) || (parentFolderName == System.IO.Path.AltDirectorySeparatorChar.ToString())) {
                        parentFolder = sourceParentFolder;
                    } else {
                        parentFolder = sourceParentFolder.GetFolder(parentFolderName);
                    }
                }
                // A missing parent folder aborts the call with ApplicationException instead of
                // yielding an empty match.
                if (!parentFolder.Exists) {
                    throw new System.ApplicationException("The source parent folder does not exist: " + parentFolderName);
                }
                AbstractFile[] files = null;
                if (notFilter != null) {
                    files = parentFolder.GetFiles(recursive, fileName, notFilter);
                } else {
                    files = parentFolder.GetFiles(recursive, fileName);
                }
                itemList.AddRange(files);
            }
            return itemList;
        }
        /// <summary>
        /// Permet de supprimer des fichiers dans un dossier, recursivement ou non.
        /// </summary>
        public void RemoveFiles(AbstractFolder folder, bool recursive, params string[] filesToRemove) {
            try {
                // This ArgumentNullException is not a FileSystemException, so it escapes the catch
                // below unwrapped. Only file-system failures are rewrapped with the folder's
                // HostedFullName.
                if (filesToRemove == null || filesToRemove.Length == 0) throw new System.ArgumentNullException("filesToRemoveArray");
                foreach (string fileToRemove in filesToRemove) {
                    string parentFolderName = string.Empty;
                    try {
                        parentFolderName = System.IO.Path.GetDirectoryName(fileToRemove);
                    }
                    catch (System.IO.PathTooLongException err) {
                        throw new FileSystemIOException("The parent's full name is too long for item : " + fileToRemove, null, err);
                    }
                    string fileName = System.IO.Path.GetFileName(fileToRemove);
                    // Unlike CreateItemListFromPaths, there is no disk case here: a path without a
                    // directory always means the given folder.
                    if (string.IsNullOrEmpty(parentFolderName)) {
                        parentFolderName = System.IO.Path.DirectorySeparatorChar.ToString();
                    }
                    // The trailing separator is added before the comparison below. So "sub" gains
                    // a separator and goes to GetFolder, while an empty or root directory part
                    // stays a lone separator and selects folder itself.
                    if (!parentFolderName.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && !parentFolderName.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString())) {
                        parentFolderName += System.IO.Path.DirectorySeparatorChar;
                    }
                    if (string.IsNullOrEmpty(fileName)) {
                        fileName = "*";
                    }
                    AbstractFolder parentFolder = null;
                    if (parentFolderName == System.IO.Path.DirectorySeparatorChar.ToString() || parentFolderName == System.IO.Path.AltDirectorySeparatorChar.ToString()) {
                        parentFolder = folder;
                    } else {
                        parentFolder = folder.GetFolder(parentFolderName);
                    }
                    if (!parentFolder.Exists) throw new System.Exception("The folder does not exist : " + parentFolderName);
                    // Deletes every file matching the mask, descending into subfolders when
                    // recursive is true. Files that no longer exist when reached are skipped.
                    foreach (AbstractFile fileToDelete in parentFolder.GetFiles(recursive, fileName)) if (fileToDelete.Exists) fileToDelete.Delete();
                }
            }
            catch (Xceed.FileSystem.FileSystemException err) {
                throw new System.ApplicationException("An error occurred while removing files from " + ((Xceed.FileSystem.FileSystemItem)folder).HostedFullName, err);
            }
        }
        public void AddUserData(string eventName, object[] userData) {
            // Throws on a duplicate or null eventName, so call ResetUserData first to replace
            // entries.
            m_userDataList.Add(eventName, userData);
        }
        public object[] GetUserData(string eventName) {
            object[] result = null;
            // TryGetValue leaves result null when the name was never added, so callers get null
            // instead of an exception.
            m_userDataList.TryGetValue(eventName, out result);
            return result;
        }
        public void ResetUserData() {
            m_userDataList.Clear();
        }
    }
}
