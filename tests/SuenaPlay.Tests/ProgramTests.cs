using System.IO;
using Xunit;

public class ProgramTests {
  [Fact]
  public void SelfTestModeWritesTheOkLine() {
    var output = Path.GetTempFileName();
    try {
      var exit = Client.Run("--self-test \"" + output + "\"").ExitCode;
      Assert.True(exit == 0, File.ReadAllText(output) + Client.Last);
      Assert.Matches("^OK · \\d+ comprobaciones", File.ReadAllText(output));
    } finally { File.Delete(output); }
  }

  // The demo account logs in, reads its history and licence state, and stops at the licence step,
  // since the stand-in server grants no plan; any other identity is refused before a request.
  [Theory]
  [InlineData("demo-prueba@example.invalid", "demo-clave-2024", "La demo no obtuvo licencia.")]
  [InlineData("ana@example.invalid", "ana-clave-2024", "Solo se permite una identidad descartable de ensayo.")]
  public void IntegrationModeStopsWhereItMust(string username, string password, string error) {
    var output = Path.GetTempFileName();
    try {
      var exit = Client.Run("--integration-test \"" + output + "\"", Data.Json.Serialize(new { username, password })).ExitCode;
      var report = Data.Map(Data.Json.DeserializeObject(File.ReadAllText(output)));
      Assert.Equal(1, exit); Assert.Equal(false, report["ok"]); Assert.Equal(error, Data.Text(report, "error"));
    } finally { File.Delete(output); }
  }
}
