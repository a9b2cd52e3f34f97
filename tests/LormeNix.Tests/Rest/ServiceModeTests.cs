using System.IO;
using System.Linq;
using GarvovexView.Qvx.QvxLibrary;
using Xunit;

namespace LormeNix.Tests.Rest
{
    public class ServiceModeTests
    {
        [Fact]
        public void ServiceMode_NestedJson_WritesTheQvxFileOfTheSourceRows()
        {
            // A random file name keeps concurrent runs from writing to the same temporary file.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".qvx");
            using (var server = new TestHttpServer().On("/items", "application/json",
                "[{\"id\":1,\"address\":{\"city\":\"Oslo\"},\"tags\":[\"red\"]},{\"id\":2,\"address\":{\"city\":\"Bergen\"},\"tags\":[]}]"))
            {
                string output;
                var exitCode = ConnectorProcess.Run(out output, "-mode", "service", "-connectstring", "url=" + server.BaseUrl + "/items;method=GET",
                    "-selectstring", "SELECT \"id\",\"__KEY_root\",(SELECT \"city\",\"__FK_address\" FROM \"address\" FK \"__FK_address\"),"
                    + "(SELECT \"@Value\",\"__FK_tags\" FROM \"tags\" FK \"__FK_tags\" ArrayValueAlias \"@Value\") FROM JSON (wrap on) \"root\" PK \"__KEY_root\"",
                    "-filepath", path);

                // The connector's output is the failure message, so a non-zero exit shows what the
                // process reported.
                Assert.True(exitCode == 0, output);
                Assert.Contains(path, output);
            }
            try
            {
                QvxTableReader table;
                using (var file = File.OpenRead(path))
                {
                    table = QvxTableReader.Read(file);
                }
                Assert.True(table.Complete);
                // Child rows come before their parent row, and each __FK value equals the parent's
                // __KEY_root. The second record's empty tags array produces no tags row.
                Assert.Equal(new[]
                {
                    "city=Oslo __FK_address=1", "@Value=red __FK_tags=1", "id=1 __KEY_root=1", "city=Bergen __FK_address=2", "id=2 __KEY_root=2"
                }, table.Rows.Select(row => RestDataReaderTests.RowText(table.FieldNames, row)));
            }
            finally
            {
                // Runs even when an assertion above fails, so the temporary file is removed.
                File.Delete(path);
            }
        }
    }
}
