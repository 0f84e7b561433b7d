namespace Print.Events;

public static class Program
{
    public static void Main(string[] args)
    {
    }
}
