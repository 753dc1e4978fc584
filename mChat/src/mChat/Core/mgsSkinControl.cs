/*
 * Loads a skin's key=value settings from a UTF-16 skin.config and serves them as text, colours,
 * fonts, integers, bitmaps and icons. Every lookup goes through the indexer. The indexer expands
 * {ROOT}, {MODE} and {SCREEN} into the skin folder, an image folder name and "VGA" or "QVGA". The
 * image folder is the exact screen resolution when that folder exists in the skin. Otherwise it is
 * a fixed pair of names chosen by screen size and orientation. It is recomputed on each lookup, so
 * rotating the screen changes which paths are returned.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using mChat.Core;
using System.Text;
using System.Windows.Forms;

namespace mChat.Core {

  public class mgsSkinControl {

    public event mChatEvent OnLoadSkin;

    /// <summary>
    /// Maps keys to raw values from skin.config, with placeholders left unexpanded until the
    /// indexer reads them.
    /// </summary>
    private Hashtable values = new Hashtable();
    private string image_folder = "240_320";
    private string skin_folder = "Skins\\";
    private string screen_mode = "QVGA";

    /// <summary>
    /// Starts true and is only ever set to false. Once a resolution folder is missing, the fixed
    /// fallback names are used for the rest of this object's life.
    /// </summary>
    private bool exist_images_folder = true;

    private string images_portrait = "240_320";
    private string images_landscape = "320_240";


    /// <summary>
    /// Tests the folder named after the current image_folder. When it is missing and either screen
    /// side exceeds 320, the fallback pair is 640_480 and 480_640. Otherwise it is 320_240 and
    /// 240_320. For example, a 480x800 screen with no 480_800 folder falls back to 480_640 in
    /// portrait.
    /// </summary>
    private void Check_Images_Folder() {
      if (!Directory.Exists(skin_folder + "\\" + image_folder)) {
        exist_images_folder = false;
        if (Screen.PrimaryScreen.Bounds.Width > 320 | Screen.PrimaryScreen.Bounds.Height > 320) {
          images_landscape = "640_480";
          images_portrait = "480_640";
        }
        else {
          images_landscape = "320_240";
          images_portrait = "240_320";
        }
      }
    }

    private void Set_Images_Folder() {

      this.Check_Images_Folder();

      if (exist_images_folder) {
        image_folder = Screen.PrimaryScreen.Bounds.Width.ToString() + "_" + Screen.PrimaryScreen.Bounds.Height.ToString();
      }
      else {
        if (Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height) {
          image_folder = images_landscape;
        }
        else {
          image_folder = images_portrait;
        }
      }
    }

    /// <summary>
    /// image_folder is set to the screen resolution before Check_Images_Folder runs, so the check
    /// tests that exact folder. The load happens before the check, so OnLoadSkin handlers run
    /// before the fallback is decided.
    /// </summary>
    public mgsSkinControl(string skin_name) {
      image_folder = Screen.PrimaryScreen.Bounds.Width.ToString() + "_" + Screen.PrimaryScreen.Bounds.Height.ToString();
      skin_folder = ConfigParser.Instance.settings_apppath + "Skins\\" + skin_name;
      screen_mode = ConfigParser.Instance.settings_vgamode ? "VGA" : "QVGA";
      LoadSkinFromFile(skin_folder + "\\skin.config");
      this.Check_Images_Folder();
    }

    /// <summary>
    /// A missing key returns String.Empty. For example, "{ROOT}\bg.png" becomes the skin path
    /// followed by "\bg.png", and {MODE} becomes a name such as "240_320".
    /// </summary>
    public string this[string name] {
      get {
        object val = values[name];
        if (val != null) {
          string res = (string)val;
          if (exist_images_folder) {
            image_folder = Screen.PrimaryScreen.Bounds.Width.ToString() + "_" + Screen.PrimaryScreen.Bounds.Height.ToString();
          }
          else {
            if (Screen.PrimaryScreen.Bounds.Width > Screen.PrimaryScreen.Bounds.Height) {
              image_folder = images_landscape;
            }
            else {
              image_folder = images_portrait;
            }
          }
          res = res.Replace("{ROOT}", skin_folder);
          res = res.Replace("{MODE}", image_folder);
          res = res.Replace("{SCREEN}", screen_mode);
          return res;
        }
        return String.Empty;
      }
    }

    /// <summary>
    /// An empty or missing key gives White. Other values go to Utils.ColorFromString.
    /// </summary>
    public Color getColor(string keyname) {
      string Str = this[keyname];
      if (Str == String.Empty) return Color.White;
      return Utils.ColorFromString(this[keyname]);
    }

    public Color getColor(string keyname, Color DefColor) {
      string Str = this[keyname];
      if (Str == String.Empty) return DefColor;
      return Utils.ColorFromString(this[keyname]);
    }

    /// <summary>
    /// The expected value is "name,size,style", for example "Tahoma,9,Bold". An empty value or a
    /// field count other than three gives Tahoma 8 Regular. A style other than Bold or Italic falls
    /// back to Regular.
    /// </summary>
    public Font getFont(string keyname) {
      string Str = this[keyname];
      if (Str == String.Empty) return new Font("Tahoma", 8, FontStyle.Regular);
      char[] spl = { ',' };
      string[] parts = Str.Split(spl);
      if (parts.Length != 3) return new Font("Tahoma", 8, FontStyle.Regular);
      FontStyle fs = FontStyle.Regular;
      switch (parts[2]) {
        case "Bold":
          fs = FontStyle.Bold;
          break;
        case "Italic":
          fs = FontStyle.Italic;
          break;
        default:
          fs = FontStyle.Regular;
          break;
      }
      // The size is parsed with double.Parse under the current culture, so a malformed size
      // throws.
      return new Font(parts[0], (float)(double.Parse(parts[1])), fs);
    }

    /// <summary>
    /// A missing key gives 0. A non-numeric value throws from int.Parse.
    /// </summary>
    public int getIntValue(string keyname) {
      string Str = this[keyname];
      if (Str == String.Empty) return 0;
      return int.Parse(Str);
    }

    /// <summary>
    /// With an empty mode the key is suffixed with the image folder. For example, "Height" is read
    /// as "Height_240_320" on a portrait QVGA screen.
    /// </summary>
    public int getIntValueByModifier(string keyname, string mode) {
      this.Set_Images_Folder();
      if (mode == String.Empty)
        return this.getIntValue(keyname + "_" + image_folder);
      return this.getIntValue(keyname + "_" + mode);
    }

    /// <summary>
    /// Returns null for a missing key or a missing file. Otherwise each call loads a new Bitmap.
    /// </summary>
    public Bitmap getImage(string keyname) {
      string Str = this[keyname];
      if (Str == String.Empty) return null;
      if (File.Exists(Str))
        return new Bitmap(Str.Replace('\\', Path.DirectorySeparatorChar));
      return null;
    }

    public void LoadIcons(string section, string prefix) {
      //загрузка иконок
      string[] files;
      // Reads the folder section_screenmode, for example "Contacts_QVGA" under the skin folder. A
      // missing folder throws here, outside the per-file try.
      files = Directory.GetFiles(skin_folder + "\\" + section + "_" + screen_mode, "*.*");
      if (files.Length == 0) return;
      foreach (string file in files) {
        try {
          if (File.Exists(file)) {
            FileInfo fi = new FileInfo(file);
            System.Drawing.Icon icon = new Icon(file);
            char[] sp = { '.' };
            // The key uses the file name up to its first dot, in upper case. "online.ico" in
            // section "Contacts" registers as "Contacts_ONLINE", or as prefix_ONLINE when a prefix
            // is given.
            string[] nameParts = fi.Name.Split(sp);
            string name = "";
            if (nameParts.Length >= 1)
              name = nameParts[0].ToUpper();

            if (prefix == String.Empty) {
              Global.Images.AddIcon(icon, section + "_" + name);
            }
            else {
              Global.Images.AddIcon(icon, prefix + "_" + name);
            }
          }
        }
        catch {
          ConfigParser.Instance.ALog("ошибка загрузки иконки скина " + file);
        }
      }
    }

    /// <summary>
    /// Clears the old values first. If the file cannot be opened or its first line cannot be read,
    /// the method returns with no values and OnLoadSkin is not raised.
    /// </summary>
    public void LoadSkinFromFile(string fileName) {
      this.values.Clear();
      StreamReader sr;
      string line = null;
      try {
        sr = new StreamReader(fileName, System.Text.Encoding.Unicode);
        line = sr.ReadLine();
      }
      catch (Exception) {
        return;
      }
      string[] spl = null;
      char[] spl1 = { '=' };
      while (line != null) {
        line = line.Trim();
        // A line with no '=' (an empty one included) holds no value and is skipped.
        if (line.IndexOf('=') >= 0) {
          spl = line.Split(spl1);
          // Only the first '=' separates the key, so "a=b=c" stores key "a" with value "b=c".
          if (spl.Length > 2) {
            for (int i = 2; i < spl.Length; i++) {
              spl[1] += "=" + spl[i];
            }
          }
          // A key repeated later in the file replaces the earlier value.
          this.values.Remove(spl[0]);
          this.values.Add(spl[0], spl[1]);
        }
        line = sr.ReadLine();
      }
      sr.Close();
      if (this.OnLoadSkin != null) this.OnLoadSkin.Invoke(null);
    }
  }
}
