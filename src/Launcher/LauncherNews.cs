/*
 * Loads the launcher's scene list from Data/Launcher/news.json under the client folder, and
 * returns three built-in scenes when that file does not exist. A file over 128 KB is rejected
 * before it is read. ReleaseFeed.Deserialize parses the file, and Validate then checks the result
 * and throws InvalidDataException on the first rule it breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace SeasonSix.Launcher
{
    [DataContract]
    public sealed class LauncherNews
    {
        [DataMember(Name="schema")] public int Schema=1;
        [DataMember(Name="scenes")] public List<LauncherScene> Scenes=new List<LauncherScene>();

        public static LauncherNews Default()
        {
            return new LauncherNews{Scenes=new List<LauncherScene>{new LauncherScene{Title="Blood Castle",Image="builtin:castle",Seconds=7},new LauncherScene{Title="New Skill Cards",Image="builtin:knight",Seconds=7},new LauncherScene{Title="Companion Journey",Image="builtin:guardian",Seconds=7}}};
        }
        public static LauncherNews Load(string client)
        {
            string path=Path.Combine(client,"Data","Launcher","news.json");
            if(!File.Exists(path)) return Default();
            if(new FileInfo(path).Length>128*1024) throw new InvalidDataException("Launcher scene list is too large.");
            LauncherNews news=ReleaseFeed.Deserialize<LauncherNews>(File.ReadAllBytes(path));
            news.Validate();
            return news;
        }
        public void Validate()
        {
            // Only schema 1 is accepted, with 1 to 20 scenes.
            if(Schema!=1||Scenes==null||Scenes.Count<1||Scenes.Count>20) throw new InvalidDataException("Use between 1 and 20 launcher scenes.");
            foreach(LauncherScene scene in Scenes)
            {
                // A title must be non-blank and at most 65 characters, and the display time must
                // be 3 to 60 seconds inclusive.
                if(scene==null||String.IsNullOrWhiteSpace(scene.Title)||scene.Title.Length>65||scene.Seconds<3||scene.Seconds>60)
                    throw new InvalidDataException("Each scene needs a title and 3–60 seconds.");
                // An image passes if it is one of the three built-in names. Otherwise it must be a
                // bare file name with no folder or colon and an extension of .png, .jpg, .jpeg or
                // .gif in any case. For example, "art/a.png" fails because GetFileName gives
                // "a.png", while "Banner.PNG" passes.
                if(scene.Image!="builtin:castle"&&scene.Image!="builtin:knight"&&scene.Image!="builtin:guardian"&&
                   (String.IsNullOrEmpty(scene.Image)||scene.Image!=Path.GetFileName(scene.Image)||scene.Image.Contains(":")||
                    !new[]{".png",".jpg",".jpeg",".gif"}.Contains(Path.GetExtension(scene.Image).ToLowerInvariant())))
                    throw new InvalidDataException("Scene images must be local PNG, JPG or GIF filenames.");
            }
        }
    }
    [DataContract]
    public sealed class LauncherScene
    {
        [DataMember(Name="title")] public string Title;
        [DataMember(Name="image")] public string Image;
        [DataMember(Name="seconds")] public int Seconds=7;
    }
}
