namespace AppBack;

// SKELETON (issue 2)
public static class SelfTest
{
    public static Task<int> RunAsync() => throw new NotImplementedException();
}
