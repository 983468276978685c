// One point light, in the colour SpriteBatch draws with: its falloff and its angle to the surface normal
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
float3 LightPosition;
float LightRadius;

sampler NormalSampler = sampler_state { Texture = <NormalTexture>; };

struct VertexShaderOutput
{
	float4 Position : SV_POSITION;
	float4 Color : COLOR0;
	float2 PixelPosition : TEXCOORD0;
	float2 ScreenCoord : TEXCOORD1;
};

VertexShaderOutput MainVS(float4 position : POSITION0, float4 color : COLOR0)
{
	VertexShaderOutput output;
	output.Position = mul(mul(position, World), Projection);
	output.Color = color;
	output.PixelPosition = position.xy;
	output.ScreenCoord = output.Position.xy * float2(0.5, -0.5) + 0.5;
	return output;
}

float4 MainPS(VertexShaderOutput input) : COLOR0
{
	float3 normal = normalize(tex2D(NormalSampler, input.ScreenCoord).rgb * 2 - 1);
	// The light stands -LightPosition.z in front of the screen
	float3 toLight = float3(LightPosition.xy - input.PixelPosition, -LightPosition.z);
	float falloff = saturate(1 - length(toLight.xy) / LightRadius);
	return input.Color * falloff * saturate(dot(normal, normalize(toLight)));
}

technique Light
{
	pass P0
	{
		VertexShader = compile VS_SHADERMODEL MainVS();
		PixelShader = compile PS_SHADERMODEL MainPS();
	}
};
