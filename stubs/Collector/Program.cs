// Stand-in for the collector that uploads build records to a server that does not exist here.
// Each run appends one line with the time to collector.log in its working folder and sends nothing.
System.IO.File.AppendAllText("collector.log", System.DateTimeOffset.Now.ToString("O") + System.Environment.NewLine);
