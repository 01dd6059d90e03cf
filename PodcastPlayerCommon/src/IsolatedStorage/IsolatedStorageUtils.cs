/*
 * Wraps IsolatedStorageFile calls with existence checks so that create and delete calls can be
 * repeated harmlessly: each acts only when the file or folder is missing or present as needed.
 * Most take the store from the caller, so one open store can serve several steps, while fileExists
 * opens its own. deleteFolderRecursively builds on the single-level helpers, emptying a folder
 * depth-first before removing it. Isolated storage exceptions are thrown on to the caller.
 */
using System.IO.IsolatedStorage;
using System.IO;
using System;

namespace PodcastPlayer.Common.IsolatedStorage {
    public class IsolatedStorageUtils {
        /// <summary>
        /// A missing file is not an error; the call does nothing.
        /// </summary>
        public static void deleteFileIfExists(IsolatedStorageFile isoStore, String filePath)
        {
            try
            {
                if (isoStore.FileExists(filePath))
                {
                    isoStore.DeleteFile(filePath);
                }
            }
            catch (IsolatedStorageException isoe)
            {
                throw isoe;
            }
        } // deleteFileIfExists()

        /// <summary>
        /// Do not use this for recursive deletion of a folders.
        /// Instead use deleteFolderRecursively();
        /// </summary>
        public static void deleteFolderIfExists(IsolatedStorageFile isoStore, String folderPath)
        {
            try
            {
                if (isoStore.DirectoryExists(folderPath))
                {
                    isoStore.DeleteDirectory(folderPath);
                }
            }
            catch (IsolatedStorageException isoe)
            {
                throw isoe;
            }
        } // deleteFolderIfExists(()

        /// <summary>
        /// Creates only the named folder when absent and leaves an existing one untouched.
        /// </summary>
        public static void createFolderIfDoesnExist(IsolatedStorageFile isoStore, String folderPath)
        {
            try
            {
                if (!isoStore.DirectoryExists(folderPath))
                {
                    isoStore.CreateDirectory(folderPath);
                }
            }
            catch (IsolatedStorageException isoe)
            {
                throw isoe;
            }
        } // createFolderIfDoesnExist()

        public static void deleteFolderRecursively(IsolatedStorageFile isoStore, String folderPath)
        {
            // if the folder doesn't exist, return
            try
            {
                if (!isoStore.DirectoryExists(folderPath))
                {
                    return;
                }

                String[] subFolders = isoStore.GetDirectoryNames(folderPath + "/*");
                foreach (String subFolder in subFolders)
                {
                    deleteFolderRecursively(isoStore, folderPath + "/" + subFolder);
                }

                // if we reached here, the above loop deleted all subfolders

                // delete the files in the folder
                String[] fileNames = isoStore.GetFileNames(folderPath + "/*");
                foreach (String fileName in fileNames)
                {
                    deleteFileIfExists(isoStore, folderPath + "/" + fileName);
                }

                // delete the folder itself
                deleteFolderIfExists(isoStore, folderPath);
            }
            catch (IsolatedStorageException isoe)
            {
                throw isoe;
            }
        } // deleteFolderRecursively()

        /// <summary>
        /// Returns false for a null path instead of passing it to the store, and opens a fresh
        /// store for each call.
        /// </summary>
        internal static bool fileExists(string filePath)
        {
            if (filePath == null)
            {
                return false;
            }
            
            try
            {
                using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    return appFolder.FileExists(filePath);
                }
            }
            catch (IsolatedStorageException isoe)
            {
                throw isoe;
            }
        }
    }
}
