using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using ConsistSystemManager;
using ConsistSystemManager.Forms;
using ConsistSystemManager.Helpers;
using ConsistSystemManager.Models;
using ConsistSystemManager.Services;
using GalriRo.Models;
using Xunit;

namespace Tests.Consists
{
	public class ConsistSystemManagerTests
	{
		static TrainSet Set(ConsistSystem system, int back, bool active) => new TrainSet { FrontSet = system.Fleets[0], BackSet = system.Fleets[back], IsActive = active, Consist = ConsistType.R142_LI1, Comments = "c" };

		static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

		[Fact]
		public void Start_picks_the_named_system_with_its_fleets()
		{
			ConsistSystem system = ConsistSystemManager.Program.CreateSystem("R142");
			Assert.Equal(DivisionType.A, system.Division);
			Assert.Equal(206, system.Fleets.Count);
			Assert.Equal("1101-1105", system.Fleets[0].ToString());
			Assert.Equal("ABBBA", string.Concat(system.Fleets[0].Cars.Select(c => c.Type)));
		}

		[Fact]
		public void R188_has_fleets_in_blocks_of_ten()
		{
			var fleets = new R188(TrainType.R188, DivisionType.A).Fleets;
			Assert.Equal(76, fleets.Count);
			Assert.Equal("7216-7220", fleets[1].ToString());
			Assert.Equal("7586-7590", fleets[75].ToString());
		}

		[Fact]
		public void Editor_makes_a_new_set_from_the_division_yards()
		{
			ConsistSystemService.AssignType(new R142(TrainType.R142, DivisionType.A));
			var editor = new ConsistsEditor();
			Assert.Equal(6, F<ComboBox>(editor, "comboConsist").Items.Count);
			F<CheckBox>(editor, "checkBoxFrontSet").Checked = true;
			F<ComboBox>(editor, "comboBackSet").SelectedIndex = 1;
			typeof(ConsistsEditor).GetMethod("buttonOK_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { null, EventArgs.Empty });
			Assert.Equal("TrainSet 1105-1101, 1106-1110", editor.CurrentSet.ToString());
			Assert.Equal(ConsistType._239_St, editor.CurrentSet.Consist);
		}

		[Fact]
		public void Editing_an_inverted_set_keeps_it_inverted()
		{
			var system = new R142(TrainType.R142, DivisionType.A);
			ConsistSystemService.AssignType(system);
			TrainSet set = Set(system, 1, false);
			set.FrontSet = new Fleet { Cars = system.Fleets[0].Cars.AsEnumerable().Reverse().ToList() };
			set.Consist = ConsistType.Jerome;
			var editor = new ConsistsEditor(set);
			typeof(ConsistsEditor).GetMethod("buttonOK_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { null, EventArgs.Empty });
			Assert.Equal("TrainSet 1105-1101, 1106-1110", editor.CurrentSet.ToString());
		}

		[Fact]
		public void Saved_sets_load_back_listed_and_the_active_one_is_chosen()
		{
			if (Directory.Exists(PathHelper.GetTrainSetsFolder())) Directory.Delete(PathHelper.GetTrainSetsFolder(), true);
			var system = new R142(TrainType.R142, DivisionType.A);
			ConsistSystemService.AssignType(system);
			ConsistSystemService.SaveTrainSet(Set(system, 1, false));
			ConsistSystemService.SaveTrainSet(Set(system, 2, true));
			ConsistSystemService.SetActiveSet();
			Assert.Equal("TrainSet 1101-1105, 1111-1115", system.ActiveSet.ToString());
			Assert.Equal(ConsistType.R142_LI1, system.ActiveSet.Consist);
			Assert.Equal(2, new ConsistsManager().listSets.Items.Count);
		}

		[Fact]
		public void BuildActiveSet_writes_panel_and_extensions_with_the_set_cars()
		{
			var system = new R142(TrainType.R142, DivisionType.A);
			system.ActiveSet = Set(system, 1, true);
			system.BuildActiveSet();
			Assert.Contains("3D  cab/R142 LI1.b3d", File.ReadAllText(Path.Combine(PathHelper.GetAppDirectory(), "Panel.animated")));
			string extensions = File.ReadAllText(Path.Combine(PathHelper.GetAppDirectory(), "Extensions.cfg"));
			Assert.Contains(@"Body\1101A.animated", extensions);
			Assert.Contains(@"Body\1110A.animated", extensions);
			Assert.DoesNotContain("{Car Number", extensions);
		}

		[Fact]
		public void A_set_file_that_does_not_decrypt_or_is_missing_is_refused()
		{
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
			Assert.Throws<CryptographicException>(() => XMLTrainSetService.LoadFromFile(path));
			Assert.Throws<FileNotFoundException>(() => XMLTrainSetService.LoadFromFile(path + ".none"));
		}
	}
}
