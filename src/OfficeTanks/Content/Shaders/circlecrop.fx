// Crops a SpriteBatch sprite to the circle inscribed in its texture: pixels whose texture
// coordinates lie more than 0.5 from the centre become transparent, the rest are tinted by the
// vertex colour as SpriteBatch does.
#if OPENGL
	#define SV_POSITION POSITION
	#define PS_SHADERMODEL ps_3_0
#else
	#define PS_SHADERMODEL ps_4_0_level_9_1
#endif

Texture2D SpriteTexture;
sampler2D SpriteTextureSampler = sampler_state
{
	Texture = <SpriteTexture>;
};

struct VertexShaderOutput
{
	float4 Position : SV_POSITION;
	float4 Color : COLOR0;
	float2 TextureCoordinates : TEXCOORD0;
};

float4 MainPS(VertexShaderOutput input) : COLOR
{
	float2 fromCentre = input.TextureCoordinates - float2(0.5, 0.5);
	if (dot(fromCentre, fromCentre) > 0.25)
		return float4(0, 0, 0, 0);
	return tex2D(SpriteTextureSampler, input.TextureCoordinates) * input.Color;
}

technique SpriteDrawing
{
	pass P0
	{
		PixelShader = compile PS_SHADERMODEL MainPS();
	}
};
