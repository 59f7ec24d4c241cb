// Stand-in for the remote-support program that RemoteSupportLauncher starts as RemoteSupport.exe
// from the client's folder: outside remote desktop software that lets support staff work on this
// PC, which cannot be had here. It only reports that it started and exits with 0.
Console.WriteLine("Remote-support stand-in started.");
return 0;
