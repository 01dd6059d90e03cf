/*
 * Stores podcast data in the application's isolated store. Each feed gets a folder under
 * podcastplayer, named from its sanitized title, which holds a feed description HTML file, an
 * episode.descriptions folder and an episodes folder. The public methods rebuild these paths from
 * titles through the same private name helpers, so saving, moving and deleting land on the same
 * names for the same titles. File writes, moves and deletes go through one shared lock object. The
 * audio tag JSON is instead guarded by a named Mutex, which serializes any code that opens a mutex
 * of that name, not only callers in this process. Bundled album art and a default logo are copied
 * from application resources into shared folders, and folder and existence handling is delegated
 * to IsolatedStorageUtils.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows;
using PodcastPlayer.Common.Audio;
using System.Windows.Resources;

namespace PodcastPlayer.Common.IsolatedStorage
{
    public static class FeedPersistanceUtils
    {
        /// <summary>
        /// In-process lock around the write, move and delete sections below. The existence checks
        /// that decide whether to write run before it is taken.
        /// </summary>
        private static readonly object writeLockObject = new object();
        /// <summary>
        /// Named mutex, created unowned, held around every read, write and delete of the audio tag
        /// file. Each holder releases it in a finally block.
        /// </summary>
        private static Mutex AUDIOTAG_MUTEX = new Mutex(false, "audiotagmutex");
        public static String ALBUM_ART_RESOURCE_PATH = "Images/podcastplayer_playing_albumart.jpg";
        /// <summary>
        /// Destination of the copied album art. Its parents, shared and shared/media, are created
        /// level by level before the copy.
        /// </summary>
        public static String ALBUM_ART_ISOLATED_PATH = "shared/media/podcastplayer_playing_albumart.jpg";
        private static String ALBUM_ART_SHARED_FOLDER = "shared";
        private static String ALBUM_ART_SHARED_MEDIA_FOLDER = "shared/media";
        private static String FEED_LOGO_SHARED_SHELLCONTENT_FOLDER = "shared/shellcontent";
        public static String DEFAULT_LOGO_RESOURCE_PATH = "Images/podcastplayer_valk_173x173.png";
        public static String DEFAULT_LOGO_ISOLATED_PATH = "shared/shellcontent/podcastplayer_valk_173x173.png";

        public static String PODCASTPLAYER_ROOTFOLDER_NAME = "podcastplayer";
        /// <summary>
        /// Resolves to podcastplayer/audiotag.json. The audio tag methods never create the
        /// podcastplayer folder, so a save only succeeds once another method here has created it.
        /// </summary>
        public static String PODCASTPLAYER_AUDIOTAG_PATH = PODCASTPLAYER_ROOTFOLDER_NAME + "/" + "audiotag.json";

        public static String PODCASTPLAYER_DESCRIPTION_FILE_TYPE_POSTFIX = ".desc.html";
        /// <summary>
        /// Resolves to feed.desc.html, which sits directly in the feed folder beside the
        /// episode.descriptions and episodes folders.
        /// </summary>
        public static String PODCASTPLAYER_FEED_DESCRIPTION_FILENAME = "feed" + PODCASTPLAYER_DESCRIPTION_FILE_TYPE_POSTFIX;
        public static String PODCASTPLAYER_FEED_EPISODES_DESCRIPTION_FOLDERNAME = "episode.descriptions";
        public static String PODCASTPLAYER_FEED_LOGO_FILENAME = "logo.jpeg";
        public static String PODCASTPLAYER_FEED_EPISODES_FOLDERNAME = "episodes";

        /// <summary>
        /// Matches one non-word character, meaning anything but a letter, digit or underscore.
        /// translateToFileName replaces each match with an underscore.
        /// </summary>
        private static Regex FILE_NAME_REMOVE_CHARS_REGEXP = new Regex("[\\W]");
        /// <summary>
        /// Limit on a translated name before any extension or postfix is appended.
        /// </summary>
        private static readonly int MAX_FILENAME_LENGTH = 50;

        #region public methods

        /// <summary>
        /// Writes the feed description as HTML to podcastplayer/&lt;feed folder&gt;/feed.desc.html
        /// and returns that path. It returns an empty string when the title gives no folder name or
        /// the description is empty. The file is written only once: if it exists, a changed
        /// description does not replace it, but the path is still returned.
        /// </summary>
        public static String saveFeedDescriptionToFileIfNotExists(String feedTitle, String description)
        {
            String podcastFeedFolderName = getPodcastFeedFolderName(feedTitle);
            if (String.IsNullOrEmpty(podcastFeedFolderName) || String.IsNullOrEmpty(description))
            {
                return "";
            }
            String feedPath = PODCASTPLAYER_ROOTFOLDER_NAME + "/" + podcastFeedFolderName;
            String descriptionFilePath = feedPath + "/" + PODCASTPLAYER_FEED_DESCRIPTION_FILENAME;
            // Checked with its own store handle, before the lock, so the write is skipped without
            // ever taking the lock.
            if (!IsolatedStorageUtils.fileExists(descriptionFilePath))
            {
                // The HTML is built before the lock is taken, so only the storage calls run inside
                // it.
                String descriptionHtml = makeStringHtml(description);
                lock (writeLockObject)
                {
                    using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // Creates the root first and then the feed folder, one level per call.
                        // Each call does nothing if the folder is already there.
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, PODCASTPLAYER_ROOTFOLDER_NAME);
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, feedPath);
                        // Clears any file that appeared after the unlocked existence check.
                        // FileMode.Create would also truncate it.
                        IsolatedStorageUtils.deleteFileIfExists(appFolder, descriptionFilePath);
                        using (IsolatedStorageFileStream fileStream = appFolder.OpenFile(descriptionFilePath, FileMode.Create))
                        {
                            using (StreamWriter streamWriter = new StreamWriter(fileStream))
                            {
                                streamWriter.Write(descriptionHtml);
                                streamWriter.Flush();
                            }
                        }
                    }
                } // lock (writeLockObject)
            } // if
            return descriptionFilePath;
        }

        /// <summary>
        /// Same write-once pattern, but the file goes to podcastplayer/&lt;feed
        /// folder&gt;/episode.descriptions/&lt;episode name&gt;.desc.html. For example, feed "My
        /// Show" with episode "Ep 1: Hello" gives
        /// podcastplayer/my_show/episode.descriptions/ep_1__hello.desc.html. An empty feed title,
        /// episode title or description returns an empty string.
        /// </summary>
        public static String saveEpisodeDescriptionToFileIfNotExists(String feedTitle, String episodeTitle, String description)
        {
            String podcastFeedFolderName = getPodcastFeedFolderName(feedTitle);
            String episodeDescriptionFileName = getEpisodeDescriptionFileName(episodeTitle);

            if ( String.IsNullOrEmpty(podcastFeedFolderName) || String.IsNullOrEmpty(episodeDescriptionFileName) || String.IsNullOrEmpty(description) )
            {
                return "";
            }

            String feedPath = PODCASTPLAYER_ROOTFOLDER_NAME + "/" + podcastFeedFolderName;
            String episodesDescriptionPath = feedPath + "/" + PODCASTPLAYER_FEED_EPISODES_DESCRIPTION_FOLDERNAME;
            String episodeDescriptionFilePath = episodesDescriptionPath + "/" + episodeDescriptionFileName;

            if (!IsolatedStorageUtils.fileExists(episodeDescriptionFilePath))
            {
                String descriptionHtml = makeStringHtml(description);
                lock (writeLockObject)
                {
                    using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, PODCASTPLAYER_ROOTFOLDER_NAME);
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, feedPath);
                        // The episode.descriptions folder is created only after its parent feed
                        // folder.
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, episodesDescriptionPath);
                        IsolatedStorageUtils.deleteFileIfExists(appFolder, episodeDescriptionFilePath);
                        using (IsolatedStorageFileStream fileStream = appFolder.OpenFile(episodeDescriptionFilePath, FileMode.Create))
                        {
                            using (StreamWriter streamWriter = new StreamWriter(fileStream))
                            {
                                streamWriter.Write(descriptionHtml);
                            }
                        }
                    }
                } // lock
            } // if

            return episodeDescriptionFilePath;
        }

        /// <summary>
        /// Copies two packaged images into the store: the album art to shared/media and the default
        /// logo to shared/shellcontent. Each image has its own existence check, so a missing one is
        /// restored even when the other is present. replaceExisting forces both to be rewritten.
        /// </summary>
        public static void saveAlbumArtToIsolated(Boolean replaceExisting = false)
        {
            using (var appFolder = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (replaceExisting || !appFolder.FileExists(ALBUM_ART_ISOLATED_PATH))
                {
                    lock (writeLockObject)
                    {
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, ALBUM_ART_SHARED_FOLDER);
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, ALBUM_ART_SHARED_MEDIA_FOLDER);
                        IsolatedStorageUtils.deleteFileIfExists(appFolder, ALBUM_ART_ISOLATED_PATH);
                        // The relative URI is resolved against the application's packaged
                        // resources, not against isolated storage.
                        StreamResourceInfo albumArtResourceStream = Application.GetResourceStream(new Uri(ALBUM_ART_RESOURCE_PATH, UriKind.Relative));
                        using (var isoFileStream = appFolder.OpenFile(ALBUM_ART_ISOLATED_PATH, FileMode.Create))
                        {
                            using (BinaryWriter binaryWriter = new BinaryWriter(isoFileStream))
                            {
                                Stream resourceStream = albumArtResourceStream.Stream;
                                // The total length is read up front and drives the loop below.
                                long totalBytesLen = resourceStream.Length;
                                byte[] buffer = new byte[32];
                                int totalBytesRead = 0;
                                using (BinaryReader binaryReader = new BinaryReader(resourceStream))
                                {
                                    // Copies in 32-byte chunks, summing the bytes actually read
                                    // until the sum reaches the length. For example, a 100-byte
                                    // image takes reads of 32, 32, 32 and 4 bytes.
                                    while (totalBytesRead < totalBytesLen)
                                    {
                                        int bytesRead = binaryReader.Read(buffer, 0, buffer.Length);
                                        totalBytesRead += bytesRead;
                                        binaryWriter.Write(buffer, 0, bytesRead);
                                    }
                                }
                            }
                        }
                    }
                }

                // The logo is checked and copied independently of the album art, in its own locked
                // section.
                if (replaceExisting || !appFolder.FileExists(DEFAULT_LOGO_ISOLATED_PATH))
                {
                    lock (writeLockObject)
                    {
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, ALBUM_ART_SHARED_FOLDER);
                        // shared/shellcontent is the folder GetFeedLogoFolderPath returns. It is
                        // created after its parent, shared.
                        IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, FEED_LOGO_SHARED_SHELLCONTENT_FOLDER);
                        IsolatedStorageUtils.deleteFileIfExists(appFolder, DEFAULT_LOGO_ISOLATED_PATH);
                        StreamResourceInfo logoResourceStream = Application.GetResourceStream(new Uri(DEFAULT_LOGO_RESOURCE_PATH, UriKind.Relative));
                        using (var isoFileStream = appFolder.OpenFile(DEFAULT_LOGO_ISOLATED_PATH, FileMode.Create))
                        {
                            using (BinaryWriter binaryWriter = new BinaryWriter(isoFileStream))
                            {
                                Stream resourceStream = logoResourceStream.Stream;
                                long totalBytesLen = resourceStream.Length;
                                byte[] buffer = new byte[32];
                                int totalBytesRead = 0;
                                using (BinaryReader binaryReader = new BinaryReader(resourceStream))
                                {
                                    while (totalBytesRead < totalBytesLen)
                                    {
                                        int bytesRead = binaryReader.Read(buffer, 0, buffer.Length);
                                        totalBytesRead += bytesRead;
                                        binaryWriter.Write(buffer, 0, bytesRead);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the tag to JSON and replaces podcastplayer/audiotag.json while holding the
        /// named mutex. Any exception, from serialization or from storage, is swallowed, and the
        /// mutex is still released in finally.
        /// </summary>
        public static void SaveAudioTagToIsolated(AudioTag audioTag)
        {
            AUDIOTAG_MUTEX.WaitOne();

            try
            {
                using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string json = AudioTagHelper.AudioTagToJson(audioTag);
                    // The old file must be gone first, because FileMode.CreateNew throws when the
                    // file exists.
                    IsolatedStorageUtils.deleteFileIfExists(appFolder, PODCASTPLAYER_AUDIOTAG_PATH);
                    using (IsolatedStorageFileStream fileStream = appFolder.OpenFile(PODCASTPLAYER_AUDIOTAG_PATH, FileMode.CreateNew))
                    {
                        using (StreamWriter fileToWrite = new StreamWriter(fileStream))
                        {
                            fileToWrite.Write(json);
                            fileToWrite.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                AUDIOTAG_MUTEX.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns whatever JsonToAudioTag makes of the file. If the file is missing, or reading or
        /// parsing throws, tag keeps its initial null because exceptions are swallowed.
        /// </summary>
        public static AudioTag LoadAudioTagFromIsolated()
        {
            AUDIOTAG_MUTEX.WaitOne();
            AudioTag tag = null;

            try
            {
                using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                {                    
                    if (appFolder.FileExists(PODCASTPLAYER_AUDIOTAG_PATH))
                    {
                        using (IsolatedStorageFileStream fileStream = appFolder.OpenFile(PODCASTPLAYER_AUDIOTAG_PATH, FileMode.Open))
                        {
                            using (StreamReader fileToRead = new StreamReader(fileStream))
                            {
                                tag = AudioTagHelper.JsonToAudioTag(fileToRead.ReadToEnd());
                                fileToRead.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {             
            }
            finally
            {
                AUDIOTAG_MUTEX.ReleaseMutex();
            }

            return tag;
        }

        /// <summary>
        /// There is no catch block here, so unlike save and load, a storage failure reaches the
        /// caller after the mutex is released.
        /// </summary>
        public static void DeleteAudioTagFromIsolated()
        {
            AUDIOTAG_MUTEX.WaitOne();
            try
            {
                using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    IsolatedStorageUtils.deleteFileIfExists(appFolder, PODCASTPLAYER_AUDIOTAG_PATH);
                }
            }
            finally
            {
                AUDIOTAG_MUTEX.ReleaseMutex();
            }
        }

        /// <summary>
        /// Creates /shared/transfers in a single call, outside the write lock. The path has a
        /// leading slash, unlike the other paths in this class.
        /// </summary>
        public static void CreateTransferSharedIfDoesntExist()
        {
            using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
            {
                IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, "/shared/transfers");
            }
        }

        /// <summary>
        /// Moves podcast into the corresponding "episodes" folder and return the new absolute filepath. Overrides existing file if exists.
        /// </summary>
        public static String movePodcastEpisodeToEpisodesFolder(String fromFilePath, String feedTitle, String episodeTitle, String episodeUri)
        {
            String podcastFeedFolderName = getPodcastFeedFolderName(feedTitle);
            String episodeFileName = getEpisodeFileName(episodeUri, episodeTitle);

            // Empty inputs return an empty string without touching the store.
            if ( String.IsNullOrEmpty(fromFilePath) || String.IsNullOrEmpty(podcastFeedFolderName) || String.IsNullOrEmpty(episodeFileName))
            {
                return "";
            }

            String feedPath = PODCASTPLAYER_ROOTFOLDER_NAME + "/" + podcastFeedFolderName;
            String episodesPath = feedPath + "/" + PODCASTPLAYER_FEED_EPISODES_FOLDERNAME;
            String episodeFilePath = episodesPath + "/" + episodeFileName;

            // Folder creation, clearing the destination and the move all happen under the lock, so
            // nothing else here writes in between. Deleting the destination first is what gives
            // the overwrite the summary promises, because MoveFile gets no overwrite option.
            lock (writeLockObject)
            {
                using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // mkdirp...
                    IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, PODCASTPLAYER_ROOTFOLDER_NAME);
                    IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, feedPath);
                    IsolatedStorageUtils.createFolderIfDoesnExist(appFolder, episodesPath);

                    // delete existing file
                    IsolatedStorageUtils.deleteFileIfExists(appFolder, episodeFilePath);

                    // move it
                    appFolder.MoveFile(fromFilePath, episodeFilePath);
                }
            }

            return episodeFilePath;
        }

        /// <summary>
        /// Takes a store-relative path. A null or empty path returns at once, and a path with no
        /// file behind it is a no-op through deleteFileIfExists.
        /// </summary>
        public static void deleteUnCompletedDownload(String uncompletedFilePath)
        {
            if (String.IsNullOrEmpty(uncompletedFilePath))
            {
                return;
            }
            lock (writeLockObject)
            {
                using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    IsolatedStorageUtils.deleteFileIfExists(appFolder, uncompletedFilePath);
                }
            }
        }

        /// <summary>
        /// Same behaviour as deleteUnCompletedDownload, with the empty check written as a guard
        /// around the body.
        /// </summary>
        public static void trashFile(String filePath)
        {
            if (!String.IsNullOrEmpty(filePath))
            {
                lock (writeLockObject)
                {
                    using (IsolatedStorageFile appFolder = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        IsolatedStorageUtils.deleteFileIfExists(appFolder, filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the feed folder recursively, including its description, episode descriptions and
        /// episodes. The title is translated exactly as the save methods do. Files outside the feed
        /// folder, such as the audio tag, are untouched.
        /// </summary>
        public static void deleteFeed(String feedTitle)
        {
            String feedFolderName = getPodcastFeedFolderName(feedTitle);
            if (String.IsNullOrEmpty(feedFolderName))
            {
                return;
            }

            String feedPath = PODCASTPLAYER_ROOTFOLDER_NAME + "/" + feedFolderName;

            lock (writeLockObject)
            {
                using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    IsolatedStorageUtils.deleteFolderRecursively(storage, feedPath);
                }
            }
        }

        /// <summary>
        /// Returns the store-relative folder, without a trailing slash, that the default logo is
        /// copied into.
        /// </summary>
        public static String GetFeedLogoFolderPath()
        {
            return FEED_LOGO_SHARED_SHELLCONTENT_FOLDER;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns null if failing to create filename.
        /// </summary>
        private static String getPodcastFeedFolderName(String feedTitle)
        {
            // Null or empty gives null, and every caller treats that as a reason to stop. A
            // non-empty title always yields a non-empty name.
            if (String.IsNullOrEmpty(feedTitle))
            {
                return null;
            }
            return translateToFileName(feedTitle);
        }

        /// <summary>
        /// Returns null if failing to create filename.
        /// </summary>
        private static String getEpisodeDescriptionFileName(String episodeTitle)
        {
            if (String.IsNullOrEmpty(episodeTitle))
            {
                return null;
            }

            // The postfix is added after translation, so its dot survives and it doesn't count
            // toward the 50-character limit.
            return translateToFileName(episodeTitle) + PODCASTPLAYER_DESCRIPTION_FILE_TYPE_POSTFIX;
        }

        /// <summary>
        /// Returns null if failing to create filename.
        /// </summary>
        private static String getEpisodeFileName(String episodeUri, String episodeTitle)
        {
            // Builds the name from the title plus the URI's hash code, so episodes sharing a title
            // but not a URI usually get distinct files. For example, title "Ep 1" with a URI
            // ending in a.mp3?x=1 and a hash of -12345 gives ep_1_12345.mp3.
            if (String.IsNullOrEmpty(episodeTitle))
            {
                return null;
            }

            String fileType = getFileTypeFromUri(episodeUri);
            String fileTypepostfix;
            
            if (String.IsNullOrEmpty(fileType))
            {
                fileTypepostfix = "";
            }
            else
            {
                fileTypepostfix = "." + fileType;
            }

            String fileNameBase = episodeTitle;

            if (!String.IsNullOrEmpty(episodeUri))
            {
                // A negative hash adds a '-', which translation turns into '_'.
                fileNameBase += episodeUri.GetHashCode();
            }

            // The extension is appended after translation, so its dot is kept; every dot in the
            // base becomes '_'.
            return translateToFileName(fileNameBase) + fileTypepostfix;
        }

        /// <summary>
        /// Returns null if failing to create filename.
        /// </summary>
        private static String getFileTypeFromUri(String uri)
        {
            if (String.IsNullOrEmpty(uri))
            {
                return null;
            }

            // The query is cut off first, so "a.mp3?x=1" yields mp3 and not text from the query.
            String uriWithoutQuery = uri;
            if (uriWithoutQuery.Contains("?"))
            {
                uriWithoutQuery = uriWithoutQuery.Substring(0, uriWithoutQuery.IndexOf("?"));
            }

            // assume there are no query params
            String[] parts = uriWithoutQuery.Split('/');
            if (parts.Length == 0)
            {
                return null;
            }

            // Takes the last '/' segment, then the text after its last dot: ".../ep.1.mp3" gives
            // mp3. A segment without a dot, or a URI ending in '/', gives null. If the last
            // segment is a host name, its last label is returned.
            String filenamePart = parts[parts.Length - 1];
            String[] filenameParts = filenamePart.Split('.');
            if (filenameParts.Length < 2)
            {
                return null;
            }

            return filenameParts[filenameParts.Length - 1];
        }

        /// <summary>
        /// Returns filename-friendly version of the string, shortened to the maximum filename length.
        /// </summary>
        private static String translateToFileName(String anyString)
        {
            // Every non-word character becomes '_', and the result is lower-cased.
            String ret = FILE_NAME_REMOVE_CHARS_REGEXP.Replace(anyString, "_");
            ret = ret.ToLower();
            // Longer names get the absolute hash of the whole translated name as a prefix and are
            // then cut to 50. This usually keeps apart long titles that share their start. For
            // example, a 70-character name with hash 987654321 becomes those 9 digits followed by
            // its first 41 characters.
            if (ret.Length > MAX_FILENAME_LENGTH)
            {
                String extract = Math.Abs(ret.GetHashCode()) + ret;
                extract = extract.Substring(0, MAX_FILENAME_LENGTH);
                ret= extract;
            }
            return ret;
        }

        /// <summary>
        /// Wraps text in a minimal html element with a UTF-8 content-type meta tag. Text that
        /// starts with the exact, case-sensitive "&lt;html&gt;" is returned unchanged, so
        /// "&lt;HTML&gt;" or "&lt;html lang=...&gt;" is still wrapped. Empty text gives the wrapper
        /// alone.
        /// </summary>
        private static String makeStringHtml(String description)
        {
            if (String.IsNullOrEmpty(description))
            {
                return "<html><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" /></html>";
            }
            if (description.StartsWith("<html>"))
            {
                return description;
            }
            return "<html><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />" + description + "</html>";
        }

        #endregion
    }
}
