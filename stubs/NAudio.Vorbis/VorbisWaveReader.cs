// Stand-in for NAudio.Vorbis's VorbisWaveReader, which NuGet doesn't serve here: a WaveStream that hands the decoding to NVorbis.
using System;
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis
{
	public class VorbisWaveReader : WaveStream
	{
		private readonly VorbisReader _reader;

		public VorbisWaveReader(string fileName)
		{
			_reader = new VorbisReader(fileName);
			WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
		}

		public override WaveFormat WaveFormat { get; }

		public override long Length
		{
			get { return _reader.TotalSamples * WaveFormat.BlockAlign; }
		}

		public override long Position
		{
			get { return _reader.SamplePosition * WaveFormat.BlockAlign; }
			set { _reader.SamplePosition = value / WaveFormat.BlockAlign; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			var samples = new float[count / 4];
			int read = _reader.ReadSamples(samples, 0, samples.Length);
			Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
			return read * 4;
		}

		protected override void Dispose(bool disposing)
		{
			_reader.Dispose();
			base.Dispose(disposing);
		}
	}
}
