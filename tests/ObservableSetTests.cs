using Xunit;

namespace IxvaBex.Tests
{
    public class ObservableSetTests
    {
        [Fact]
        public void AnItemAlreadyHeldIsNotWrittenOverAnother()
        {
            var set = new TorvotiaObservableSet<string> { "a", "b" };
            set[1] = "a";
            Assert.Equal(new[] { "a", "b" }, set);
            set[1] = "c";
            Assert.Equal(new[] { "a", "c" }, set);
        }
    }
}
