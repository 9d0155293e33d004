// placeholder, replaced by the stub service
Console.WriteLine("livesubd");
