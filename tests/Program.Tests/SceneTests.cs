using Xunit;

namespace Program.Tests
{
    public class SceneTests
    {
    }
}
