// Stand-in for the application (CydaRel Delivery) in the updater's runs and tests: it logs the
// arguments that it got to delivery.log in its working folder, then waits until closed or killed.
using System;
using System.IO;
using System.Threading;

File.AppendAllText("delivery.log", string.Join(" ", args) + Environment.NewLine);
Thread.Sleep(Timeout.Infinite);
