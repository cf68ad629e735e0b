using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ConsistSystemManager.Helpers;
using ConsistSystemManager.Models;
using ConsistSystemManager.Services;
using GalriRo.Helpers;
using GalriRo.Models;

namespace ConsistSystemManager.Forms
{
    // Main window: lists the saved train sets of the current system and opens ConsistsEditor to add or edit one
    public class ConsistsManager : Form
    {
        internal ListBox listSets = new ListBox { Dock = DockStyle.Fill };

        public ConsistsManager()
        {
            Text = $"Consists Manager - {ConsistSystemService.CurrentSystem.Division} {ConsistSystemService.CurrentSystem.Name}";
            ClientSize = new System.Drawing.Size(420, 260);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
            AddButton(buttons, "New Set", (s, e) => EditSet(new ConsistsEditor()));
            AddButton(buttons, "Edit Set", (s, e) => { if (listSets.SelectedItem is TrainSet set) EditSet(new ConsistsEditor(set)); });
            AddButton(buttons, "Make Active", (s, e) => { if (listSets.SelectedItem is TrainSet set) MakeActive(set); });
            AddButton(buttons, "Generate", (s, e) => Generate());
            listSets.DoubleClick += (s, e) => { if (listSets.SelectedItem is TrainSet set) EditSet(new ConsistsEditor(set)); };
            listSets.FormattingEnabled = true;
            listSets.Format += (s, e) => { TrainSet set = (TrainSet)e.ListItem; e.Value = $"{(set.IsActive ? "* " : "")}{set} ({EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), set.Consist)}) {set.Comments}"; };
            Controls.Add(listSets);
            Controls.Add(buttons);
            LoadSets();
        }

        private static void AddButton(Control parent, string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            parent.Controls.Add(button);
        }

        internal void LoadSets()
        {
            listSets.Items.Clear();

            if (Directory.Exists(PathHelper.GetTrainSetsFolder()))
            {
                foreach (string file in Directory.GetFiles(PathHelper.GetTrainSetsFolder(), "*.tset"))
                {
                    try
                    {
                        listSets.Items.Add(XMLTrainSetService.LoadFromFile(file));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void EditSet(ConsistsEditor editor)
        {
            if (editor.ShowDialog(this) != DialogResult.OK) return;

            string oldPath = editor.CurrentSet.Path;
            ConsistSystemService.SaveTrainSet(editor.CurrentSet);
            if (oldPath != null && oldPath != editor.CurrentSet.Path) File.Delete(oldPath);
            LoadSets();
        }

        internal void MakeActive(TrainSet active)
        {
            foreach (TrainSet set in listSets.Items.Cast<TrainSet>().ToList())
            {
                set.IsActive = set == active;
                ConsistSystemService.SaveTrainSet(set);
            }

            ConsistSystemService.SetActiveSet();
            LoadSets();
        }

        internal void Generate()
        {
            ConsistSystemService.SetActiveSet();
            if (ConsistSystemService.CurrentSystem.ActiveSet == null) return;

            Func<string> written = () => string.Join("|", Directory.GetFiles(PathHelper.GetAppDirectory()).Select(f => f + File.GetLastWriteTimeUtc(f).Ticks));
            string before = written();
            ConsistSystemService.CurrentSystem.BuildActiveSet();
            MessageBox.Show($"{ConsistSystemService.CurrentSystem.Name}: active set {ConsistSystemService.CurrentSystem.ActiveSet} {(written() == before ? "has nothing to build" : "built in " + PathHelper.GetAppDirectory())}");
        }
    }
}
