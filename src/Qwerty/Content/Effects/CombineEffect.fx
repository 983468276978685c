// The scene lit by the light target, darkened where a pixel lies beyond the nearest caster of a light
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
texture LightTexture;
texture ShadowMap;
float2 LightPositions[3];
float LightRadius[3];

sampler SceneSampler : register(s0);
sampler LightSampler = sampler_state { Texture = <LightTexture>; };
sampler ShadowSampler = sampler_state { Texture = <ShadowMap>; };

struct VertexShaderOutput
{
	float4 Position : SV_POSITION;
	float4 Color : COLOR0;
	float2 TexCoord : TEXCOORD0;
};

VertexShaderOutput MainVS(float4 position : POSITION0, float4 color : COLOR0, float2 texCoord : TEXCOORD0)
{
	VertexShaderOutput output;
	output.Position = mul(mul(position, World), Projection);
	output.Color = color;
	output.TexCoord = texCoord;
	return output;
}

float4 MainPS(VertexShaderOutput input) : COLOR0
{
	float shadow = 0;
	for (int i = 0; i < 3; i++)
	{
		// A light of radius 0 is no light
		if (LightRadius[i] <= 0)
			continue;
		float2 toPixel = input.TexCoord - LightPositions[i];
		float angle = frac(atan2(toPixel.y, toPixel.x) / 6.2831853);
		float nearest = tex2D(ShadowSampler, float2(angle, 0.5))[i];
		shadow = max(shadow, step(nearest, length(toPixel)));
	}

	float4 scene = tex2D(SceneSampler, input.TexCoord) * input.Color;
	float3 light = tex2D(LightSampler, input.TexCoord).rgb * (1 - shadow);
	return float4(scene.rgb * (0.25 + light), scene.a);
}

technique Combine
{
	pass P0
	{
		VertexShader = compile VS_SHADERMODEL MainVS();
		PixelShader = compile PS_SHADERMODEL MainPS();
	}
};
