namespace TorvaVex.Functions
{
    /// <summary>Outcome of a test step's value check: in range or not, and the text telling so.</summary>
    public class TestStepResult
    {
        public bool Result;
        public string ExceptionMessage = "";
    }

    /// <summary>Texts of the test flow.</summary>
    public static class Flow
    {
        public static class Common
        {
            public const string ValueNormal = "Value normal";
            public const string ValueError = "Value error";
        }
    }
}
