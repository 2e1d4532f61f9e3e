/*
 * Writes ID3 tags with one AudioRecorder and reads them back with a fresh one. It uses short tones
 * that ffmpeg renders into a temporary folder, which is made per test instance and deleted in
 * Dispose. It also covers a file with no ID3v2 tag, a missing file, and the conversion between
 * TagRating and RatingStars. ffmpeg must be found on the system path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace PriteVio.Tests
{
    public class TagTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps runs from sharing a folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pritevio-tags-" + Guid.NewGuid().ToString("N"));
        private readonly string _mp3;

        public TagTests()
        {
            Directory.CreateDirectory(_folder);
            _mp3 = Song("song.mp3", "-c:a libmp3lame");
        }

        /// <summary>
        /// Renders a 0.5 s 440 Hz sine into the folder, with options picking the codec and
        /// metadata, and waits for ffmpeg to exit.
        /// </summary>
        private string Song(string name, string options)
        {
            string file = Path.Combine(_folder, name);
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
                "-loglevel error -f lavfi -i sine=frequency=440:duration=0.5 " + options + " \"" + file + "\"") { UseShellExecute = false }))
                ffmpeg.WaitForExit();
            return file;
        }

        public void Dispose() { Directory.Delete(_folder, true); }

        /// <summary>
        /// Recorders are created on the shared UI thread.
        /// </summary>
        private static AudioRecorder NewRecorder() { return Ui.Invoke(() => new AudioRecorder()); }

        [Fact]
        public void TagsRoundTrip()
        {
            string png = Path.Combine(_folder, "cover.png");
            using (var bitmap = new Bitmap(8, 6))
                bitmap.Save(png, ImageFormat.Png);
            AudioRecorder writer = NewRecorder();
            writer.TagTitle = "Title";
            writer.TagAlbum = "Album";
            writer.TagYear = "2024";
            writer.TagComment = "Comment";
            writer.TagCopyright = "Copyright";
            writer.TagLyrics = "Lyrics";
            writer.TagTrack = 7;
            writer.TagArtists.AddRange(new[] { "Ana", "Bo" });
            writer.TagGenres.Add("Jazz");
            // The image must read back with its MIME type, the description, FrontCover as its type
            // and its 8 × 6 size.
            writer.AddImageFromFile(png, "cover");
            // 3.5 stars is stored as TagRating 180, which reads back as 3.5; the band table below
            // has 140 as 3 and 195 as 3.5.
            writer.RatingStars = 3.5F;
            writer.SetID3Tags(_mp3);

            AudioRecorder reader = NewRecorder();
            Assert.True(reader.OpenID3Tags(_mp3));
            Assert.Equal(new[] { "Title", "Album", "2024", "Comment", "Copyright", "Lyrics" },
                new[] { reader.TagTitle, reader.TagAlbum, reader.TagYear, reader.TagComment, reader.TagCopyright, reader.TagLyrics });
            Assert.Equal(7u, reader.TagTrack);
            Assert.Equal(new[] { "Ana", "Bo" }, reader.TagArtists);
            Assert.Equal(new[] { "Jazz" }, reader.TagGenres);
            ImageTag image = Assert.Single(reader.TagImages);
            Assert.Equal(new object[] { "image/png", "cover", ImageType.FrontCover, new Size(8, 6) },
                new object[] { image.Mine_Type, image.Description, image.Type, image.Image.Size });
            Assert.Equal(3.5F, reader.RatingStars);

            // After ClearAllTags the file still opens, with no title, artists or images and
            // TagRating 0.
            reader.ClearAllTags(_mp3);
            Assert.True(reader.OpenID3Tags(_mp3));
            Assert.Null(reader.TagTitle);
            Assert.Empty(reader.TagArtists);
            Assert.Empty(reader.TagImages);
            Assert.Equal(0, reader.TagRating);
        }

        [Fact]
        public void OpenID3TagsReadsAFileWithNoId3v2Tag()
        {
            string ogg = Song("song.ogg", "-c:a libvorbis -metadata title=Ogg");
            AudioRecorder reader = NewRecorder();
            // Presetting 255 shows that opening a file with no rating resets TagRating to 0; the
            // title comes from the Ogg metadata.
            reader.TagRating = 255;
            Assert.True(reader.OpenID3Tags(ogg));
            Assert.Equal("Ogg", reader.TagTitle);
            Assert.Equal(0, reader.TagRating);
        }

        [Fact]
        public void OpenID3TagsOfAMissingFileIsFalse()
        {
            // A missing file gives false rather than an exception.
            Assert.False(NewRecorder().OpenID3Tags(Path.Combine(_folder, "missing.mp3")));
        }

        [Fact]
        public void RatingStarBands()
        {
            AudioRecorder recorder = NewRecorder();
            // Rating to stars at the asserted points: 1 gives 1 star, 2 and 22 give 0.5, 23 gives
            // 1 again, 196 gives 4 and 255 gives 5. Values outside 0..255, such as -1 and 300,
            // give 0.
            var bands = new[] { Tuple.Create((short)0, 0F), Tuple.Create((short)1, 1F), Tuple.Create((short)2, 0.5F), Tuple.Create((short)22, 0.5F),
                Tuple.Create((short)23, 1F), Tuple.Create((short)140, 3F), Tuple.Create((short)195, 3.5F), Tuple.Create((short)196, 4F),
                Tuple.Create((short)254, 4.5F), Tuple.Create((short)255, 5F), Tuple.Create((short)-1, 0F), Tuple.Create((short)300, 0F) };
            foreach (var band in bands)
            {
                recorder.TagRating = band.Item1;
                Assert.Equal(band.Item2, recorder.RatingStars);
            }
            // Stars to rating: 0.5 gives 11 and 3.5 gives 180, while 2.3, which is off the
            // half-star steps, gives 0.
            foreach (var stars in new[] { Tuple.Create(1F, (short)1), Tuple.Create(0.5F, (short)11), Tuple.Create(3.5F, (short)180), Tuple.Create(5F, (short)255), Tuple.Create(2.3F, (short)0) })
            {
                recorder.RatingStars = stars.Item1;
                Assert.Equal(stars.Item2, recorder.TagRating);
            }
        }
    }
}
