using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;
using GalriRo.ADivision;
using GalriRo.Helpers;
using GalriRo.Models;
using RouteSystemManager;
using RouteSystemManager.Forms;
using RouteSystemManager.Models;
using RouteSystemManager.Services;
using Xunit;

namespace Tests.RouteSystemManager
{
	// One class: the route system and the Programs folder are shared state
	public class RouteSystemManagerTests
	{
		private static string Use(ConsistType consist)
		{
			RouteSystemService.AssignType(new R142(TrainType.R142, DivisionType.A, true));
			RouteSystemService.AssignConsist(consist);
			string folder = PathHelper.GetFolderForConsist(consist);
			foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
			return folder;
		}

		private static ProgramData FullBranch(string name)
		{
			Branch branch = Branches.BranchesList.Find(b => b.Name == name);
			ProgramData program = new ProgramData { Line = LineType.Two, Direction = DirectionType.SB, Consist = RouteSystemService.CurrentSystem.ActiveConsist, SecondaryBranchInterval = BranchType.Null, Comments = "t" };
			program.Stations = branch.Stations.Select(s => new StationData { Branch = branch, Station = s }).ToList();
			ProgramMetadataService.Calculate(program, new List<ProgramData>(), true);
			return program;
		}

		[Fact]
		public void SavedProgramIsListedAgainWithItsAnimatedFile()
		{
			string folder = Use(ConsistType.Lenox);
			ProgramData program = FullBranch("Nostrand Av");
			RouteSystemService.SaveProgramToFiles(program);
			Assert.Contains("Stations/Nostrand Av/Flatbush Av-Brooklyn College.b3d", File.ReadAllText(Path.Combine(folder, "2S001.animated")));
			Assert.Equal("2S001", ReloadList());
			Assert.Contains("2S001.animated", File.ReadAllText(Path.Combine(folder, "Assembly.animated")));
			ProgramData loaded = XmlProgramService.LoadFromFile(program.Path);
			Assert.Equal(program.Stations.Select(s => s.Station.Name), loaded.Stations.Select(s => s.Station.Name));
			Assert.Equal(TerminalType.Flatbush_Av, loaded.Terminal);
		}

		private static string ReloadList()
		{
			using (ProgramManagerForm form = new ProgramManagerForm())
			{
				DataGridViewRow row = form.Controls.OfType<DataGridView>().Single().Rows[0];
				Assert.Equal("President St-Medgar Evers College", row.Cells["OriginStation"].Value);
				return (string)row.Cells["ProgramCode"].Value;
			}
		}

		[Fact]
		public void EditorSavesWhatTheUserChanged()
		{
			Use(ConsistType.Jerome);
			ProgramData program = FullBranch("Nostrand Av");
			RouteSystemService.SaveProgramToFiles(program);
			using (ProgramEditorForm editor = new ProgramEditorForm(program, new List<ProgramData>()))
			{
				editor.Show();
				Assert.Contains(editor.Controls.OfType<Label>(), l => l.Text == "Terminal Station: Flatbush Av (Nostrand Av)");
				editor.Controls.OfType<TextBox>().Single(t => t.Text == "t").Text = "edited";
				editor.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
				Assert.Equal(DialogResult.OK, editor.DialogResult);
			}
			Assert.Equal("edited", XmlProgramService.LoadFromFile(program.Path).Comments);
		}

		[Fact]
		public void EditorOpensAProgramThatDoesNotEndAtATerminal()
		{
			Use(ConsistType.Jerome);
			ProgramData program = FullBranch("Nostrand Av");
			program.Stations.RemoveAt(program.Stations.Count - 1);
			ProgramMetadataService.Calculate(program, new List<ProgramData>(), true);
			using (ProgramEditorForm editor = new ProgramEditorForm(program, new List<ProgramData>()))
				Assert.Contains(editor.Controls.OfType<Label>(), l => l.Text == "Terminal Station: N/A (Nostrand Av)");
		}

		[Fact]
		public void ProgramCodesTakeTheNextFreeNumberAndMoveOnCollision()
		{
			Use(ConsistType.Corona);
			ProgramData first = FullBranch("Nostrand Av"), second = FullBranch("Nostrand Av");
			ProgramMetadataService.Calculate(second, new List<ProgramData> { first }, true);
			Assert.Equal("2S002", ProgramMetadataService.GenerateDisplayCode(second));
			Assert.Equal(2003, ProgramMetadataService.ConvertDisplayCodeToProgramCode("2S002"));
			ProgramData edited = new ProgramData { ProgramCode = 2001 };
			ProgramMetadataService.UpdateProgramCodes(new List<ProgramData> { first, second, edited }, edited);
			Assert.Equal(new[] { 2003, 2005, 2001 }, new[] { first.ProgramCode, second.ProgramCode, edited.ProgramCode });
			Assert.Throws<ArgumentException>(() => ProgramMetadataService.ConvertDisplayCodeToProgramCode("9S001"));
		}

		[Fact]
		public void OldFormatFileIsUpgraded()
		{
			Use(ConsistType.Westchester);
			OldProgramData old = new OldProgramData { Class = "R142", Consist = "Westchester", ProgramCode = 5001, TerminalInterval = (int)TerminalType.Flatbush_Av, Line = (int)LineType.Five, Direction = (int)DirectionType.NB };
			old.Stations.Add(new OldStationData { BranchName = "Nostrand", StationName = "Church" });
			old.Stations.Add(new OldStationData { BranchName = "Nowhere", StationName = "Nothing" });
			MemoryStream xml = new MemoryStream();
			new XmlSerializer(typeof(OldProgramData)).Serialize(xml, old);
			string file = Path.Combine(Path.GetTempPath(), "rsm-old.pdat");
			File.WriteAllBytes(file, (byte[])typeof(XmlProgramService).GetMethod("Encrypt", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { xml.ToArray() }));

			ProgramData program = XmlProgramService.LoadFromFile(file);
			Assert.Equal(new[] { "Nostrand Av/Church Av", "Flushing/Flushing-Main St" }, program.Stations.Select(s => s.Branch.Name + "/" + s.Station.Name));
			Assert.Equal(new object[] { TrainType.R142, TerminalType.Flatbush_Av, LineType.Five, "5N001.pdat" }, new object[] { program.Class, program.Terminal, program.Line, Path.GetFileName(program.Path) });
		}

		[Fact]
		public void FileThatDoesNotDecryptIsRefused()
		{
			string file = Path.Combine(Path.GetTempPath(), "rsm-plain.pdat");
			File.WriteAllText(file, "<ProgramData>plain</ProgramData>");
			Assert.ThrowsAny<CryptographicException>(() => XmlProgramService.LoadFromFile(file));
			Assert.Throws<FileNotFoundException>(() => XmlProgramService.LoadFromFile(file + ".missing"));
		}

		[Fact]
		public void StationAssetsAreRenderedForEachBranchStation()
		{
			Use(ConsistType.Pitkin);
			string assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "B3D Assets");
			if (Directory.Exists(assets)) Directory.Delete(assets, true);
			TemplateRenderer.RenderStationFiles(ProgramConverter.ConvertProgramDataToProgram(FullBranch("Nostrand Av")));
			string station = File.ReadAllText(Path.Combine(assets, "Stations", "Nostrand Av", "Church Av.b3d"));
			Assert.Contains("Coordinates 1,0,0.5714", station);
			Assert.Contains("Coordinates 2,0,0.4286", station);
			Assert.Contains("Vertex 1.326519, 2.7406, 2.7702", File.ReadAllText(Path.Combine(assets, "Stations-ExtLED-B", "Nostrand Av", "Church Av.b3d")));
			Assert.Throws<ArgumentException>(() => TemplateRenderer.RenderStationFiles(new Program()));
		}
	}
}
