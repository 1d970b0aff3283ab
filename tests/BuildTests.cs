/*
 * Checks two client-side building blocks against the stub server. A roster's schema answer must
 * parse into a ModuleInfo with its key, label, script, field rules and export action. Xlsx.Build
 * must write a workbook whose first sheet carries the header and every row.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Talvira;
using Xunit;

namespace Talvira.Tests
{
    /// <summary>
    /// The xUnit collection "stub" keeps this class from running in parallel with other classes in
    /// the same collection, such as DataTests, which share the stub's data.
    /// </summary>
    [Collection("stub")]
    public sealed class BuildTests
    {
        // 名册页靠的字段定义：schema 的答复读成 ModuleInfo，选项来自数据字典与默认参数
        [Fact]
        public void 名册字段定义读成ModuleInfo()
        {
            ModuleInfo m = ModuleInfo.From(Api.I.Schema("villager"));
            Assert.Equal("villager", m.Key);
            Assert.Equal("户籍名册", m.Label);
            Assert.Equal("api/villager.php", m.Script);
            Assert.True(m.CanAdd);
            Assert.False(m.HasGroupView);
            FieldDef name = m.Field("name");
            Assert.True(name.Required);
            Assert.Contains(m.Field("gender").Options, o => o.Value == "女");
            Assert.Contains("name", m.DefaultColumns());
            ModuleInfo bank = ModuleInfo.From(Api.I.Schema("bank"));
            Assert.False(bank.CanAdd);
            Assert.Equal("bank_export", bank.ExportAct);
        }

        // 表格导出：xlsx 包里有表头和每一行，身份证号按文字存
        [Fact]
        public void 导出的xlsx含表头和每一行()
        {
            // One header row plus two data rows puts the last cell at B3. The second name has
            // angle brackets to exercise XML escaping, and its ID ends in X.
            byte[] b = Xlsx.Build("名册", "名册", new List<string> { "姓名", "公民身份号码" },
                new List<List<string>> { new List<string> { "张三", "410101199001011234" }, new List<string> { "李<四>", "41010119900101123X" } });
            using (ZipArchive z = new ZipArchive(new MemoryStream(b)))
            {
                string sheet = new StreamReader(z.GetEntry("xl/worksheets/sheet1.xml").Open()).ReadToEnd();
                Assert.Contains("<t xml:space=\"preserve\">公民身份号码</t>", sheet);
                // Inline strings keep the 18-digit ID as text, so a spreadsheet does not turn it
                // into a number.
                Assert.Contains("t=\"inlineStr\"><is><t xml:space=\"preserve\">410101199001011234</t>", sheet);
                Assert.Contains("李&lt;四&gt;", sheet);
                Assert.Contains("r=\"B3\"", sheet);
                Assert.NotNull(z.GetEntry("xl/workbook.xml"));
            }
        }
    }
}
