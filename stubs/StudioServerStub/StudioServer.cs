// SKELETON — filled in by the server work.
namespace StudioServerStub
{
    public static class Program { public static void Main(string[] args) { } }
}
