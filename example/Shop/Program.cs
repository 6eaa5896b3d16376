namespace Shop { static class Program { static void Main() { } } }
