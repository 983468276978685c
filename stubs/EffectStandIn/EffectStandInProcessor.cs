// Stand-in for MonoGame's effect compiler, which needs Windows' D3DCompiler. On Windows it hands the .fx
// to MonoGame's own EffectProcessor (the real shaders). Elsewhere it writes an MGFX effect (OpenGL profile)
// holding the parameters that the .fx file declares and one technique with one pass and no shaders, so that
// SpriteBatch's own shader draws and the game runs unlit.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace EffectStandIn
{
    [ContentProcessor(DisplayName = "Effect - Stand-in")]
    public class EffectStandInProcessor : ContentProcessor<EffectContent, CompiledEffectContent>
    {
        const int Signature = 0x5846474D; // MGFX

        // A parameter declared at the start of a line: float, floatN, floatRxC or texture, maybe an array
        static readonly Regex Declaration = new Regex(
            @"^(?<type>float(?<rows>\d)?(x(?<columns>\d))?|texture|Texture2D)\s+(?<name>\w+)\s*(\[(?<count>\d+)\])?\s*;",
            RegexOptions.Multiline);

        public override CompiledEffectContent Process(EffectContent input, ContentProcessorContext context)
        {
            if (OperatingSystem.IsWindows())
                return new EffectProcessor().Process(input, context);

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Signature);
            writer.Write((byte)10); // version
            writer.Write((byte)0);  // OpenGL
            writer.Write(BitConverter.ToInt32(MD5.HashData(Encoding.UTF8.GetBytes(input.EffectCode)), 0));
            writer.Write(0); // constant buffers
            writer.Write(0); // shaders

            MatchCollection parameters = Declaration.Matches(input.EffectCode);
            writer.Write(parameters.Count);
            foreach (Match parameter in parameters)
                WriteParameter(writer, parameter, parameter.Groups["name"].Value,
                    parameter.Groups["count"].Success ? int.Parse(parameter.Groups["count"].Value) : 0);

            writer.Write(1); // technique
            writer.Write("StandIn");
            writer.Write(0);
            writer.Write(1); // pass
            writer.Write("P0");
            writer.Write(0);
            writer.Write(-1); // no vertex shader
            writer.Write(-1); // no pixel shader
            writer.Write(false); // no blend, depth or rasterizer state
            writer.Write(false);
            writer.Write(false);
            writer.Write(Signature);
            return new CompiledEffectContent(stream.ToArray());
        }

        static void WriteParameter(BinaryWriter writer, Match parameter, string name, int count)
        {
            bool texture = !parameter.Groups["type"].Value.StartsWith("float");
            bool matrix = parameter.Groups["columns"].Success;
            int rows = texture ? 0 : matrix ? int.Parse(parameter.Groups["rows"].Value) : 1;
            int columns = texture ? 0 : matrix ? int.Parse(parameter.Groups["columns"].Value)
                : parameter.Groups["rows"].Success ? int.Parse(parameter.Groups["rows"].Value) : 1;

            writer.Write((byte)(texture ? 3 : matrix ? 2 : columns > 1 ? 1 : 0)); // Object, Matrix, Vector, Scalar
            writer.Write((byte)(texture ? 5 : 3)); // Texture, Single
            writer.Write(name);
            writer.Write(""); // semantic
            writer.Write(0);  // annotations
            writer.Write((byte)rows);
            writer.Write((byte)columns);
            writer.Write(count);
            for (int i = 0; i < count; i++)
                WriteParameter(writer, parameter, "", 0);
            writer.Write(0); // struct members
            // Every value here starts at zero, unlike MonoGame's EffectProcessor, which keeps the
            // initial values the .fx assigns.
            if (!texture && count == 0)
                for (int i = 0; i < rows * columns; i++)
                    writer.Write(0f);
        }
    }
}
