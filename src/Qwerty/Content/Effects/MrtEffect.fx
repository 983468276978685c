// Writes the tiles into the G-buffer: the scene, the normals and, one light a colour channel, the shadow casters
#if OPENGL
	#define SV_POSITION POSITION
	#define VS_SHADERMODEL vs_3_0
	#define PS_SHADERMODEL ps_3_0
#else
	#define VS_SHADERMODEL vs_4_0
	#define PS_SHADERMODEL ps_4_0
#endif

float4x4 World;
float4x4 Projection;
texture NormalTexture;
texture OcclusionTexture;
float2 LightPositions[3];

sampler TextureSampler : register(s0);
sampler NormalSampler = sampler_state { Texture = <NormalTexture>; };
sampler OcclusionSampler = sampler_state { Texture = <OcclusionTexture>; };

struct VertexShaderOutput
{
	float4 Position : SV_POSITION;
	float4 Color : COLOR0;
	float2 TexCoord : TEXCOORD0;
	float2 ScreenCoord : TEXCOORD1;
};

struct PixelShaderOutput
{
	float4 Scene : COLOR0;
	float4 Normal : COLOR1;
	float4 Shadow : COLOR2;
};

VertexShaderOutput MainVS(float4 position : POSITION0, float4 color : COLOR0, float2 texCoord : TEXCOORD0)
{
	VertexShaderOutput output;
	output.Position = mul(mul(position, World), Projection);
	output.Color = color;
	output.TexCoord = texCoord;
	output.ScreenCoord = output.Position.xy * float2(0.5, -0.5) + 0.5;
	return output;
}

PixelShaderOutput MainPS(VertexShaderOutput input)
{
	float4 color = tex2D(TextureSampler, input.TexCoord) * input.Color;
	float occlusion = tex2D(OcclusionSampler, input.TexCoord).r;

	// A caster does not shadow the light that stands on it
	float3 caster;
	for (int i = 0; i < 3; i++)
		caster[i] = occlusion * step(0.02, distance(input.ScreenCoord, LightPositions[i]));

	PixelShaderOutput output;
	output.Scene = color;
	output.Normal = float4(tex2D(NormalSampler, input.TexCoord).rgb, color.a);
	output.Shadow = float4(caster, color.a);
	return output;
}

technique Mrt
{
	pass P0
	{
		VertexShader = compile VS_SHADERMODEL MainVS();
		PixelShader = compile PS_SHADERMODEL MainPS();
	}
};
