// From the caster target to polar coordinates around each light (one light a colour channel):
// x the angle, y the distance; a caster there gives its distance, none gives 1,
// so that the Min blend down the rows leaves the nearest caster per angle
#if OPENGL
	#define SV_POSITION POSITION
	#define VS_SHADERMODEL vs_3_0
	#define PS_SHADERMODEL ps_3_0
#else
	#define VS_SHADERMODEL vs_4_0
	#define PS_SHADERMODEL ps_4_0
#endif

float4x4 Projection;
float TextureHeight;
float2 LightPositions[3];

sampler CasterSampler : register(s0);

struct VertexShaderOutput
{
	float4 Position : SV_POSITION;
	float4 Color : COLOR0;
	float2 TexCoord : TEXCOORD0;
};

VertexShaderOutput MainVS(float4 position : POSITION0, float4 color : COLOR0, float2 texCoord : TEXCOORD0)
{
	VertexShaderOutput output;
	output.Position = mul(position, Projection);
	output.Color = color;
	output.TexCoord = texCoord;
	return output;
}

float4 MainPS(VertexShaderOutput input) : COLOR0
{
	float angle = input.TexCoord.x * 6.2831853;
	float radius = floor(input.TexCoord.y * TextureHeight) / TextureHeight;
	float2 ray = float2(cos(angle), sin(angle)) * radius;

	float4 result = 1;
	for (int i = 0; i < 3; i++)
		if (tex2D(CasterSampler, LightPositions[i] + ray)[i] > 0.5)
			result[i] = radius;
	return result;
}

technique Shadow
{
	pass P0
	{
		VertexShader = compile VS_SHADERMODEL MainVS();
		PixelShader = compile PS_SHADERMODEL MainPS();
	}
};
