/*
 * Drives Downloader and VorbisAudio from the console: every public event of both prints its name
 * and value, and each input line, a method name then space-separated arguments, is run by
 * reflection until input ends.
 */
using System;
using System.Linq;
using Ixnevia;

namespace Example
{
	public class Program
	{
		public static void Main()
		{
			object[] targets = { new Downloader(), new VorbisAudio() };
			foreach (object target in targets)
			{
				foreach (var info in target.GetType().GetEvents())
				{
					string name = info.Name;
					info.AddEventHandler(target, (Action<object>)(value => Console.WriteLine(name + ":" + (value == null ? "" : " " + value))));
				}
			}
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] words = line.Split(' ');
				try
				{
					object target = targets.First(candidate => candidate.GetType().GetMethod(words[0]) != null);
					var method = target.GetType().GetMethod(words[0]);
					// Words are converted to the parameter types in order; too few words, or a
					// word that will not convert, throws into the catch below.
					method.Invoke(target, method.GetParameters().Select((parameter, index) => Convert.ChangeType(words[index + 1], parameter.ParameterType)).ToArray());
				}
				catch (Exception e)
				{
					Console.WriteLine("cannot call " + line + ": " + (e.InnerException ?? e).Message);
				}
			}
		}
	}
}
