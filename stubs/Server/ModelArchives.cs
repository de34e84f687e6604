// Stand-in for the game's servers: the model files, built on demand as blank placeholders for every
// serial of the store catalogue. `000/<serial>.SDimage|HDimage|LDimage` is the zip ModelDownloader
// unpacks into the data folder: `<serial>.json` (a GameData), `<serial>.rallavio` (every part's
// frames as raw LZ4 blocks, each followed by its 4-byte little-endian decoded size, at the offsets
// the JSON declares; RGBA32 pixels), `<serial>-ui.unity3d` (an asset bundle in the engine
// stand-in's format: a zip whose `X.png` entries are the sprites named X), the same three with
// "-2d" for the preview mode, and the shelf's `<serial>/default_N.png`. Also the store icons
// (`IAPMenu/<name>.png`) and the model JSON the debug behaviours fetch.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using K4os.Compression.LZ4;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace StubServer
{
    class ModelArchives
    {
        const int FRAMES = 15;          // App plays frames 0..14
        const int TABS = 3;
        const int PALLETS = 81;         // grades 0..9 and the custom pallets 9..80 (App.ChangeButtonPallet)
        const int COLORS = 50;          // App makes 50 colour buttons from each pallet
        // Background first: it holds no pixels, so the drawable parts' GPU textures read their data in order.
        static readonly string[] PartNames = { "Background", "Body", "Head", "Hat" };
        static readonly int[] PartSizes = { 0, 128, 96, 64 };
        static readonly float[] PartPosY = { 0, -200, 250, 450 };

        readonly HashSet<string> serials = new HashSet<string>();
        readonly HashSet<string> icons = new HashSet<string>();
        readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();

        public ModelArchives(string catalogueFile)
        {
            foreach (JToken item in JArray.Parse(File.ReadAllText(catalogueFile)))
            {
                serials.Add((string)item["model"]);
                icons.Add((string)item["iconImage"]);
                icons.Add((string)item["screenshot"]);
            }
        }

        /// <summary>The file at a path, or null (404).</summary>
        public byte[] Get(string path, out string type)
        {
            type = "application/octet-stream";
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            string folder = Path.GetDirectoryName(path);
            if (cache.TryGetValue(path, out byte[] cached))
            {
                type = ext == ".png" ? "image/png" : ext == ".json" ? "application/json" : type;
                return cached;
            }

            byte[] body = null;
            float scale = ext == ".LDimage" ? 0.5f : ext == ".HDimage" ? 2f : 1f;
            if (folder == "000" && (ext == ".SDimage" || ext == ".HDimage" || ext == ".LDimage") && serials.Contains(name))
            {
                body = Archive(name, scale);
            }
            else if ((folder == "AssetBundle" || folder == "example-bucket") && ext == ".json" && serials.Contains(name))
            {
                body = Build(name, false, 1f).Json;
                type = "application/json";
            }
            else if (folder == "IAPMenu" && ext == ".png" && icons.Contains(name))
            {
                body = Png(4, 4);
                type = "image/png";
            }
            if (body != null) cache[path] = body;
            return body;
        }

        static byte[] Archive(string serial, float scale)
        {
            return Zip(zip =>
            {
                foreach (bool preview in new[] { false, true })
                {
                    Model model = Build(serial, preview, scale);
                    string prefix = serial + (preview ? "-2d" : "");
                    Add(zip, prefix + ".json", model.Json);
                    Add(zip, prefix + ".rallavio", model.Rallavio);
                    Add(zip, prefix + "-ui.unity3d", model.Ui);
                }
                for (int k = 0; k < 3; k++)
                {
                    Add(zip, serial + "/default_" + k + ".png", Png(3, 4));
                }
            });
        }

        class Model
        {
            public byte[] Json, Rallavio, Ui;
        }

        /// <summary>A GameData with a background part and three drawable parts of three tabs each; in
        /// the preview set every tab after the first is locked ("_LOCK").</summary>
        static Model Build(string serial, bool preview, float scale)
        {
            var rallavio = new MemoryStream();
            var sprites = new List<string>();
            var parts = new JObject();
            for (int p = 0; p < PartNames.Length; p++)
            {
                string name = PartNames[p];
                bool background = p == 0;
                int size = (int)(PartSizes[p] * scale);
                string[] tabImages = Enumerable.Repeat(string.Empty, 20).ToArray();
                var tabs = new List<object>();
                for (int t = 0; t < TABS; t++)
                {
                    tabImages[t] = name + "_Tab" + t + (preview && t > 0 ? "_LOCK" : "");
                    string button = name + "_Btn" + t;
                    sprites.AddRange(new[] { tabImages[t], button, button + "_Gloss" });

                    var starts = new List<int>();
                    var ends = new List<int>();
                    if (!background)
                    {
                        byte[] block = Block(size, size, (byte)(255 - 60 * t));
                        for (int f = 0; f < FRAMES; f++)
                        {
                            starts.Add((int)rallavio.Position);
                            rallavio.Write(block, 0, block.Length);
                            ends.Add((int)rallavio.Position);
                        }
                    }
                    int[] sizes = Enumerable.Repeat(size, starts.Count).ToArray();
                    tabs.Add(new
                    {
                        image = new
                        {
                            // "tmp_Nada." with a 0x0 part: the frame readers skip it.
                            partBaseImage = background ? "tmp_Nada." : name + "_" + t,
                            partGlossImage = background ? "" : name + "_" + t + "_Gloss",
                            glossAlpha = 0.5f,
                            width = sizes, height = sizes, startDataFile = starts, endDataFile = ends,
                        },
                        button = new
                        {
                            partBaseImage = button, partGlossImage = button + "_Gloss", glossAlpha = 1f,
                            width = new int[0], height = new int[0], startDataFile = new int[0], endDataFile = new int[0],
                        },
                    });
                }
                sprites.Add("TMenu_" + name);
                parts[name] = JObject.FromObject(new
                {
                    name, sortOrder = p, uiOrder = p,
                    sizeX = background ? 1536 : PartSizes[p] * 4, sizeY = background ? 2048 : PartSizes[p] * 4,
                    posX = 0f, posY = PartPosY[p], scaleAdjust = 0.5f, xAdjust = 0, yAdjust = 0,
                    numOptionTabs = TABS, palletSelection = p % 3, partLink = 0, tabLink = 0, colorLink = 0,
                    dVar = 0, dVar1 = 0f, dVar2 = 0f, sequence = 0, sVar1 = 0, partToggle = 0, parallax = 0, pVar1 = 0f, pVar2 = 0f,
                    tabImages, tabs, tMenu = "TMenu_" + name,
                    qOffset = 0, rOffset = 0, imageWidth = size, imageHeight = size, activeTab = 0,
                });
            }

            var pallets = new List<object>();
            for (int p = 0; p < PALLETS; p++)
            {
                pallets.Add(new
                {
                    colors = Enumerable.Range(0, COLORS).Select(i => new
                    {
                        r = Math.Round((i * 7 + p * 3) % COLORS / (COLORS - 1f), 3),
                        g = Math.Round((i * 13 + p * 5) % COLORS / (COLORS - 1f), 3),
                        b = Math.Round((i * 29 + p * 7) % COLORS / (COLORS - 1f), 3),
                    }).ToArray(),
                });
            }

            var model = new Model { Rallavio = rallavio.ToArray() };
            byte[] png = Png(4, 4);
            model.Ui = Zip(zip => { foreach (string s in sprites.Distinct()) Add(zip, s + ".png", png); });
            string json = JsonConvert.SerializeObject(new
            {
                dataCheckSum = Md5(model.Rallavio),
                uiCheckSum = Md5(model.Ui),
                gameName = serial,
                numFrames = FRAMES,
                dataLength = model.Rallavio.Length,
                parts,
                pallets,
                shelfSlots = new object[0],
            });
            model.Json = System.Text.Encoding.UTF8.GetBytes(json);
            return model;
        }

        /// <summary>One frame of a part: width*height RGBA32 pixels of one opaque grey, as a raw LZ4
        /// block followed by its decoded size (4 bytes, little-endian).</summary>
        static byte[] Block(int width, int height, byte grey)
        {
            byte[] pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = pixels[i + 1] = pixels[i + 2] = grey;
                pixels[i + 3] = 255;
            }
            byte[] encoded = new byte[LZ4Codec.MaximumOutputSize(pixels.Length)];
            int length = LZ4Codec.Encode(pixels, 0, pixels.Length, encoded, 0, encoded.Length);
            byte[] block = new byte[length + 4];
            Array.Copy(encoded, block, length);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(block, length, 4), pixels.Length);
            return block;
        }

        /// <summary>A blank (opaque white) PNG.</summary>
        internal static byte[] Png(int width, int height)
        {
            using (var image = new Image<Rgba32>(width, height, new Rgba32(255, 255, 255, 255)))
            using (var stream = new MemoryStream())
            {
                image.SaveAsPng(stream);
                return stream.ToArray();
            }
        }

        static byte[] Zip(Action<ZipArchive> fill)
        {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                fill(zip);
            }
            return stream.ToArray();
        }

        static void Add(ZipArchive zip, string name, byte[] data)
        {
            using (Stream entry = zip.CreateEntry(name).Open())
            {
                entry.Write(data, 0, data.Length);
            }
        }

        static string Md5(byte[] data)
        {
            return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
        }
    }
}
