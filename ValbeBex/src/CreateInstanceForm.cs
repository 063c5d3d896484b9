/*
 * Shows a tile list of installable games: one fixed Minecraft entry, then one entry per built-in
 * Steam game. Each tile carries an InstanceChoice in its Tag. A double-click on a tile or the
 * button calls InstallSelected, which hides this form, opens the matching installer as a modal
 * dialog and closes this form when that dialog returns.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ValbeBex
{
    public class CreateInstanceForm : Form
    {
        /// <summary>
        /// Tile payload: Text is what the tile shows, Search is handed to the Steam catalog, and
        /// Minecraft decides which installer opens.
        /// </summary>
        class InstanceChoice
        {
            public readonly string Text; public readonly string Search; public readonly bool Minecraft;
            public InstanceChoice(string text,string search,bool minecraft){Text=text;Search=search;Minecraft=minecraft;}
            public override string ToString(){return Text;}
        }
        ListView games;
        ImageList gameImages;

        public CreateInstanceForm()
        {
            Text="Server erstellen – VeldeTo"; Width=760; Height=610; MinimumSize=new Size(650,520); StartPosition=FormStartPosition.CenterParent;
            BackColor=Color.FromArgb(12,18,28); ForeColor=Color.White; Font=new Font("Segoe UI",10.0F);
            Controls.Add(new Label{Text="SERVER ERSTELLEN",Font=new Font("Segoe UI",22,FontStyle.Bold),ForeColor=Color.FromArgb(0,210,255),Location=new Point(26,20),AutoSize=true});
            Controls.Add(new Label{Text="Wähle den Gameserver aus, der installiert werden soll.",ForeColor=Color.FromArgb(150,165,185),Location=new Point(29,65),AutoSize=true});
            // Cover images are stored by key: minecraft here, and steam- plus the store app id
            // below, so the tiles find their image by that key.
            gameImages=new ImageList{ImageSize=new Size(184,69),ColorDepth=ColorDepth.Depth32Bit};gameImages.Images.Add("minecraft",LoadChoiceImage(Path.Combine(AppPaths.ManagerDirectory,"minecraft-server-cover.png")));
            games=new ListView{Location=new Point(28,105),Size=new Size(685,365),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,BackColor=Color.FromArgb(20,29,43),ForeColor=Color.White,Font=new Font("Segoe UI",10F),BorderStyle=BorderStyle.FixedSingle,View=View.Tile,TileSize=new Size(315,90),LargeImageList=gameImages,MultiSelect=false,HideSelection=false};
            InstanceChoice mcChoice=new InstanceChoice("Minecraft","minecraft",true);ListViewItem mcItem=new ListViewItem(mcChoice.Text);mcItem.Tag=mcChoice;mcItem.ImageIndex=gameImages.Images.IndexOfKey("minecraft");games.Items.Add(mcItem);
            // Steam tiles show two lines, the name and the SteamCMD app id, but pass only the name
            // as search text; StoreAppId 440, for example, loads steam-covers\440.jpg.
            foreach(SteamGame game in SteamCatalogForm.BuiltInGames()){string imageKey="steam-"+game.StoreAppId;gameImages.Images.Add(imageKey,LoadChoiceImage(Path.Combine(AppPaths.ManagerDirectory,"steam-covers",game.StoreAppId+".jpg")));InstanceChoice steamChoice=new InstanceChoice(game.Name+"\nSteamCMD App-ID "+game.AppId,game.Name,false);games.Items.Add(new ListViewItem(steamChoice.Text,imageKey){Tag=steamChoice});}
            // Preselecting the first tile lets the button work without first clicking the list.
            if(games.Items.Count>0)games.Items[0].Selected=true;
            games.DoubleClick+=delegate{InstallSelected();};Controls.Add(games);
            Button install=new Button{Text="SERVER INSTALLIEREN",Location=new Point(488,490),Size=new Size(225,45),Anchor=AnchorStyles.Bottom|AnchorStyles.Right,FlatStyle=FlatStyle.Flat,ForeColor=Color.FromArgb(42,219,126),BackColor=Color.FromArgb(27,39,57)};install.FlatAppearance.BorderColor=Color.FromArgb(42,219,126);install.Click+=delegate{InstallSelected();};Controls.Add(install);
        }

        void InstallSelected()
        {
            // Tag is read with as, so an item without an InstanceChoice gives null and nothing
            // opens.
            InstanceChoice choice=games.SelectedItems.Count>0?games.SelectedItems[0].Tag as InstanceChoice:null;
            if(choice==null)return;
            this.Hide();
            if(choice.Minecraft){using(MinecraftInstallerForm install=new MinecraftInstallerForm())install.ShowDialog(this);}else{using(SteamCatalogForm catalog=new SteamCatalogForm(choice.Search))catalog.ShowDialog(this);}
            Close();
        }

        /// <summary>
        /// The file image is copied into a new Bitmap so the stream can close at once; a missing or
        /// unreadable file gives a placeholder of the list's 184 by 69 size.
        /// </summary>
        static Image LoadChoiceImage(string path){try{if(File.Exists(path))using(FileStream stream=File.OpenRead(path))using(Image source=Image.FromStream(stream))return new Bitmap(source);}catch{}Bitmap bmp=new Bitmap(184,69);using(Graphics g=Graphics.FromImage(bmp)){g.Clear(Color.FromArgb(35,55,75));using(Brush b=new SolidBrush(Color.FromArgb(0,210,255)))using(Font font=new Font("Segoe UI",11,FontStyle.Bold))g.DrawString("VeldeTo",font,b,15,24);}return bmp;}
    }
}
