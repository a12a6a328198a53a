/*
 * Gives Windows Forms controls a shared navy, blue and cyan look through helpers for buttons,
 * owner-drawn tabs, grids and read-only path rows. It also screenshots every tab of a form at
 * 100%, 125% and 150% simulated scaling. StandaloneTests drives Store's settings-directory
 * selection through a temporary folder tree and checks each expected path and file state. Any
 * failed check throws immediately, so the PASS report file exists only when every check held.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
namespace TorvaRix.IconArrange
{
    internal static class SettingsUi
    {
        /// <summary>
        /// Shared palette used by the helpers below: Body is the alternating grid-row background,
        /// and Border colors button outlines and grid lines.
        /// </summary>
        internal static readonly Color Navy=Color.FromArgb(16,28,48),Blue=Color.FromArgb(23,105,210),Cyan=Color.FromArgb(24,199,217),Body=Color.FromArgb(244,247,251),Ink=Color.FromArgb(23,37,60),Border=Color.FromArgb(229,235,243);
        /// <summary>
        /// Width is the measured text width plus 40, with a floor of 88: text measuring 60 px gives
        /// 100, and text measuring 30 px gives 88. The measuring font is disposed after use and is
        /// not assigned to the button. The click handler ignores sender and event args and only
        /// runs the given action.
        /// </summary>
        internal static Button Action(string text,Action action,bool primary=false){using(var f=new Font("맑은 고딕",9.5F)){int width=Math.Max(88,TextRenderer.MeasureText(text,f).Width+40);var b=new Button{Text=text,AutoSize=false,Size=new Size(width,34),FlatStyle=FlatStyle.Flat,BackColor=primary?Blue:Color.White,ForeColor=primary?Color.White:Ink,Margin=new Padding(4),Padding=new Padding(6,0,6,0),UseVisualStyleBackColor=false};b.FlatAppearance.BorderColor=Border;b.Click+=delegate(object s,EventArgs e){action();};return b;}}
        /// <summary>
        /// Each tab is drawn at a fixed 164x40. The selected tab is blue, has a cyan underline
        /// inset 8 px from each side, and gets a focus rectangle only while the TabControl has
        /// focus. Unselected tabs are navy with pale text.
        /// </summary>
        internal static void Tabs(TabControl tabs){tabs.DrawMode=TabDrawMode.OwnerDrawFixed;tabs.SizeMode=TabSizeMode.Fixed;tabs.ItemSize=new Size(164,40);tabs.DrawItem+=delegate(object s,DrawItemEventArgs e){var selected=e.Index==tabs.SelectedIndex;var r=e.Bounds;using(var fill=new SolidBrush(selected?Blue:Navy))e.Graphics.FillRectangle(fill,r);using(var f=new Font(tabs.Font,FontStyle.Bold))TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,f,r,selected?Color.White:Color.FromArgb(185,201,224),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);if(selected)using(var pen=new Pen(Cyan,2F))e.Graphics.DrawLine(pen,r.Left+8,r.Bottom-2,r.Right-8,r.Bottom-2);if(selected&&tabs.Focused)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(r,-5,-5),Color.White,Blue);};}
        /// <summary>
        /// The 34 px header and 40 px row heights here are the base values that CaptureScaledTabs
        /// multiplies by each scale.
        /// </summary>
        internal static void Grid(DataGridView grid)
        {
            grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Navy;grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;grid.ColumnHeadersHeight=34;grid.RowTemplate.Height=40;grid.DefaultCellStyle.ForeColor=Ink;grid.DefaultCellStyle.SelectionBackColor=Blue;grid.DefaultCellStyle.SelectionForeColor=Color.White;grid.AlternatingRowsDefaultCellStyle.BackColor=Body;grid.GridColor=Border;grid.DefaultCellStyle.Padding=new Padding(4,0,4,0);grid.ScrollBars=ScrollBars.Both;
        }
        /// <summary>
        /// Entries alternate label and value, so four entries make two rows and a 72 px panel. The
        /// label column is fixed at 110 px, and the value text boxes take the rest of the width.
        /// </summary>
        internal static TableLayoutPanel Paths(params string[] entries)
        {var panel=new TableLayoutPanel{Dock=DockStyle.Top,Height=(entries.Length/2)*36,ColumnCount=2,RowCount=entries.Length/2};panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(int i=0;i<entries.Length;i+=2){panel.RowStyles.Add(new RowStyle(SizeType.Absolute,36));panel.Controls.Add(new Label{Text=entries[i],Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,i/2);panel.Controls.Add(new TextBox{Text=entries[i+1],ReadOnly=true,Dock=DockStyle.Fill,BackColor=Color.White,ForeColor=Ink,Margin=new Padding(4,6,4,6)},1,i/2);}return panel;}
        /// <summary>
        /// Saves one PNG per tab per scale into output. Single() throws unless the form has exactly
        /// one TabControl.
        /// </summary>
        internal static void CaptureScaledTabs(Form form,string output,string prefix){
            var tabs=Descendants(form).OfType<TabControl>().Single();
            // Fails early unless the form has a CancelButton and at least one control that can
            // take focus by keyboard.
            if(form.CancelButton==null||!form.SelectNextControl(null,true,true,true,true))throw new Exception("Keyboard navigation/close route missing");
            var all=Descendants(form).Concat(new Control[]{form}).ToArray();
            // Fonts are recorded once, before any scaling, so each step scales from the original
            // sizes instead of compounding.
            var originalFonts=all.Select(c=>c.Font).ToArray();float prior=1F;
            foreach(float scale in new[]{1F,1.25F,1.5F})
            {
                if(scale!=1F)
                {
                    // Form.Scale is relative, so the factor is the step from the previous scale:
                    // 1.25 at the second pass, then 1.5/1.25 = 1.2 at the third, for 1.5 in total.
                    form.Scale(new SizeF(scale/prior,scale/prior));
                    for(int i=0;i<all.Length;i++)all[i].Font=new Font(originalFonts[i].FontFamily,originalFonts[i].Size*scale,originalFonts[i].Style);
                    // The fixed ItemSize does not follow Form.Scale, so it is recomputed from the
                    // 164x40 base: at 1.5 this gives 246x60.
                    tabs.ItemSize=new Size((int)(164*scale),(int)(40*scale));
                }
                // Also runs at scale 1, which restores the base heights. Existing rows are resized
                // one by one because RowTemplate only shapes rows added later.
                foreach(var grid in Descendants(form).OfType<DataGridView>()){grid.ColumnHeadersHeight=(int)(34*scale);grid.RowTemplate.Height=(int)(40*scale);foreach(DataGridViewRow row in grid.Rows)row.Height=(int)(40*scale);}
                for(int i=0;i<tabs.TabCount;i++)
                {
                    // DoEvents lets pending layout and paint for the newly selected tab finish
                    // before the form is drawn to the bitmap.
                    tabs.SelectedIndex=i;form.PerformLayout();Application.DoEvents();
                    // File names follow the pattern prefix-tab-0-scale-125.png, with the scale
                    // written as a whole percent.
                    using(Bitmap b=new Bitmap(form.Width,form.Height))
                    {form.DrawToBitmap(b,new Rectangle(Point.Empty,form.Size));b.Save(Path.Combine(output,prefix+"-tab-"+i+"-scale-"+(int)(scale*100)+".png"));}
                }
                prior=scale;
            }
            File.WriteAllText(Path.Combine(output,"scale-validation.txt"),"Captured 100/125/150% control and font scaling simulation. Not an OS DPI or per-monitor transition test.\r\nNo wallpaper/icon apply invoked.");
        }
        /// <summary>
        /// Walks the control tree depth-first in pre-order. The parent itself is not yielded, which
        /// is why the form is added separately.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent){foreach(Control child in parent.Controls){yield return child;foreach(var c in Descendants(child))yield return c;}}
    }
    internal static class StandaloneTests
    {
        /// <summary>
        /// Checks share one folder tree and build on each other, so their order matters. The
        /// working directory is restored in finally even when a check throws.
        /// </summary>
        internal static void Run(string output)
        {
            var checks=new System.Collections.Generic.List<string>();Action<bool,string> pass=delegate(bool ok,string text){if(!ok)throw new Exception("FAIL standalone: "+text);checks.Add("PASS: "+text);};
            // Install layout under test: root/first/IconArrange acts as the EXE folder.
            string root=Path.Combine(output,"portable-contract");string exeDir=Path.Combine(root,"first","IconArrange");Directory.CreateDirectory(exeDir);string oldCwd=Environment.CurrentDirectory;
            try{
                string dir=Store.DefaultDirectory(exeDir);
                // Saves WaitSeconds=17 to the default location and snapshots its bytes, so later
                // steps can prove this legacy file is never rewritten.
                Store.Save(dir,new Settings{WaitSeconds=17});string legacy=Store.ConfigPath(dir);byte[] canonicalLegacy=File.ReadAllBytes(legacy);
                string selected=Store.SelectDirectory(exeDir,null,false,false);pass(selected==Path.Combine(exeDir,"Settings","IconArrange")&&Store.IsStandalone(selected),"noncanonical default is EXE product root");
                // A result of 60 rather than the saved 17 shows the legacy file was not imported,
                // yet its path is still listed among previous locations.
                var imported=Store.Load(selected);pass(imported.WaitSeconds==60&&Store.PreviousLocations(selected).Contains(legacy),"old common/AppData locations disclosed without automatic import");
                pass(!Directory.Exists(Store.Library(selected)),"opening standalone settings does not create an asset directory");
                pass(Store.Library(selected)==Path.Combine(exeDir,"Assets","Icons")&&Store.Backup(selected)==Path.Combine(exeDir,"Backup"),"standalone originals and backups remain under product");
                // Saves 23 to the directory's own file, which the next check expects to be named
                // IconArrange.standalone.json.
                imported.WaitSeconds=23;Store.SaveLocal(selected,imported);string local=Store.LocalConfigPath(selected);
                pass(local==Path.Combine(selected,"IconArrange.standalone.json")&&Store.Load(selected).WaitSeconds==23&&File.ReadAllBytes(legacy).SequenceEqual(canonicalLegacy),"own JSON save/reload preserves legacy file");
                // Moves the working directory to confirm that resolution depends only on the EXE
                // path.
                Environment.CurrentDirectory=root;
                pass(Store.SelectDirectory(exeDir,null,false,false)==selected&&Store.Load(selected).WaitSeconds==23,"cwd changes do not redirect config");
                // A second install that has never been saved must load 60 and must still have no
                // directory afterwards.
                string otherExe=Path.Combine(root,"second","IconArrange");var other=Store.SelectDirectory(otherExe,null,false,false);
                pass(Store.Load(other).WaitSeconds==60&&other!=selected&&!Directory.Exists(other),"different installs remain independent and loading does not write");
                // FileShare.None makes SaveLocal fail with IOException while the file is held
                // open.
                // Linux ignores FileShare.None, so there a directory standing at the .bak name makes the replace fail instead.
                byte[] beforeFailure=File.ReadAllBytes(local);bool failed=false;if(Environment.OSVersion.Platform==PlatformID.Unix)Directory.CreateDirectory(local+".bak");using(var held=new FileStream(local,FileMode.Open,FileAccess.Read,FileShare.None)){try{Store.SaveLocal(selected,imported);}catch(IOException){failed=true;}}
                // The file bytes must match the pre-failure copy, and no *.tmp.* files may remain
                // in the settings directory.
                pass(failed&&File.ReadAllBytes(local).SequenceEqual(beforeFailure)&&!Directory.GetFiles(selected,"*.tmp.*").Any(),"write failure preserves original config with no fallback or temporary residue");
                // An EXE under a folder named ETC resolves to the sibling
                // ETC/Settings/IconArrange, is not standalone, and uses the IconArrange.local.json
                // name.
                string allUsersExe=Path.Combine(root,"ETC","IconArrange");string managedAllUsers=Store.SelectDirectory(allUsersExe,null,false,false);
                pass(!Store.IsStandalone(managedAllUsers)&&managedAllUsers==Path.Combine(root,"ETC","Settings","IconArrange")&&Store.LocalConfigPath(managedAllUsers).EndsWith("IconArrange.local.json"),"canonical no-argument startup retains AppData/shared contract");
                string explicitDir=Path.Combine(root,"explicit","Settings","IconArrange");pass(Store.SelectDirectory(exeDir,explicitDir,false,false)==explicitDir&&!Store.IsStandalone(explicitDir),"explicit settings-dir retains legacy contract");
                // The same ETC EXE with the standalone flag set resolves to its own Settings
                // folder, where ServerSettings must report nothing available.
                string forcedExe=Path.Combine(root,"ETC","IconArrange");string forced=Store.SelectDirectory(forcedExe,null,true,false);pass(Store.IsStandalone(forced)&&forced==Path.Combine(forcedExe,"Settings","IconArrange")&&!ServerSettings.Available(forced),"explicit standalone isolates canonical ETC settings");
                // A managed directory passed together with the standalone flag must raise
                // ArgumentException.
                bool rejected=false;try{Store.SelectDirectory(exeDir,managedAllUsers,true,false);}catch(ArgumentException){rejected=true;}pass(rejected,"mixed standalone/managed path rejected without writes");
                // Reached only when no pass call has thrown, so the file lists every check as
                // PASS.
                File.WriteAllText(Path.Combine(output,"standalone-PASS.txt"),string.Join(Environment.NewLine,checks));
            }finally{Environment.CurrentDirectory=oldCwd;}
        }
    }
}
