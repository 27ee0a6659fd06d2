// SKELETON (issue 6)
System.Console.WriteLine("skeleton");
