using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using GalriRo.Helpers;
using Xunit;

namespace Tests.GalriRo
{
	public class EnumDisplayHelperTests
	{
		private enum Sample
		{
			[Description("None chosen")] None = -1,
			[Description("First one")] First = 0,
			Second = 1,
			[Description("Third one")] Third = 2,
			Fourth = 3
		}

		[Fact]
		public void FillsComboBoxWithinRangeAndGivesBackSelection()
		{
			using (Form form = new Form())
			{
				ComboBox box = new ComboBox();
				form.Controls.Add(box);
				form.CreateControl();
				EnumDisplayHelper.BindEnumToComboBox(typeof(Sample), box, startValue: 1, endValue: 2);
				string[] shown = Enumerable.Range(0, box.Items.Count).Select(i => box.GetItemText(box.Items[i])).ToArray();
				Assert.Equal(new[] { "Second", "Third one", "None chosen" }, shown);
				EnumDisplayHelper.SelectEnumValue(box, typeof(Sample), Sample.Third);
				Assert.Equal(Sample.Third, EnumDisplayHelper.GetSelectedEnumValue(box, typeof(Sample)));
			}
		}
	}
}
