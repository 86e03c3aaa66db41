using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SELDEREX.Data
{
    /// <summary>
    /// Olfactory media data: one scene, i.e. a media file and the scents timed against it.
    /// </summary>
    [Serializable]
    public struct OMD
    {
        public string OMDSceneName;
        public List<TimedOdor> TimedOdors;
        public SELDEREX.MediaType MediaType;
        public CategoryType CategoryType;
        public string CreationDate;
        public string MediaFileName;
        public string MediaExtension;
        public string MediaDirectory;
        public bool IsPublished;
        public string username;
        public Sprite userAvatar;
        public bool IsUserScene;

        public OMD(string sceneName, List<TimedOdor> timedOdors, SELDEREX.MediaType mediaType, CategoryType categoryType,
            string creationDate, string mediaFileName, string mediaExtension, string mediaDirectory, bool isPublished,
            string username, Sprite userAvatar, bool isUserScene)
        {
            OMDSceneName = sceneName;
            TimedOdors = timedOdors;
            MediaType = mediaType;
            CategoryType = categoryType;
            CreationDate = creationDate;
            MediaFileName = mediaFileName;
            MediaExtension = mediaExtension;
            MediaDirectory = mediaDirectory;
            IsPublished = isPublished;
            this.username = username;
            this.userAvatar = userAvatar;
            IsUserScene = isUserScene;
        }

        public string GetNameWithExtension()
        {
            return MediaFileName + MediaExtension;
        }

        /// <summary>
        /// Full path of the media file. MediaDirectory holds either that path or, for imported
        /// scenes, the folder the media was unpacked into.
        /// </summary>
        public string GetDirectory()
        {
            return Directory.Exists(MediaDirectory) ? Path.Combine(MediaDirectory, GetNameWithExtension()) : MediaDirectory;
        }
    }
}
