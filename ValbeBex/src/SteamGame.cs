/*
 * Holds one SteamCMD-installable game: the app id used for installing, a separate store app id
 * used for cover images, and its name, slug, platforms and anonymous flag.
 */
using System;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ValbeBex
{
    [Serializable]
    public class SteamGame
    {
        public int AppId; public int StoreAppId; public string Name; public string Slug; public string Platforms; public bool Anonymous;
        public SteamGame() {}
        public SteamGame(int appId,int storeAppId,string name,string slug,string platforms,bool anonymous){AppId=appId;StoreAppId=storeAppId;Name=name;Slug=slug;Platforms=platforms;Anonymous=anonymous;}
    }
}
