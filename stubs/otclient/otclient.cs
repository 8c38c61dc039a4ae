// Stand-in for the game client (OTClient), which is not rebuilt: records that it was started, and from
// which slot, in otclient-started.txt in its working directory, then exits.
using System;
using System.IO;

var folder = AppDomain.CurrentDomain.BaseDirectory;
var versionPath = Path.Combine(folder, "VERSAO.txt");
var version = File.Exists(versionPath) ? File.ReadAllText(versionPath).Trim() : "";
File.AppendAllText("otclient-started.txt", $"{folder} {version}{Environment.NewLine}");
