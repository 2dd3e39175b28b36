// Pass 0: _Cube cubemap to an equirectangular image; 1: flip; 2: flip, apply gamma and clamp;
// 3: apply gamma and clamp; 4: clamp colours.
Shader "prinevia/CubeToEqui"
{
    Properties
    {
        _MainTex ("Source", 2D) = "white" {}
        _Cube ("Cubemap", Cube) = "" {}
    }
    CGINCLUDE
    #include "UnityCG.cginc"
    sampler2D _MainTex;
    samplerCUBE _Cube;

    float4 equi(v2f_img i) : SV_Target
    {
        float lon = (i.uv.x - 0.5) * UNITY_TWO_PI;
        float lat = (i.uv.y - 0.5) * UNITY_PI;
        return texCUBE(_Cube, float3(cos(lat) * sin(lon), sin(lat), cos(lat) * cos(lon)));
    }
    float4 gammaClamp(float4 c) { return saturate(float4(LinearToGammaSpace(c.rgb), c.a)); }
    float4 flip(v2f_img i) : SV_Target { return tex2D(_MainTex, float2(i.uv.x, 1 - i.uv.y)); }
    float4 flipGamma(v2f_img i) : SV_Target { return gammaClamp(tex2D(_MainTex, float2(i.uv.x, 1 - i.uv.y))); }
    float4 gamma(v2f_img i) : SV_Target { return gammaClamp(tex2D(_MainTex, i.uv)); }
    float4 clampColor(v2f_img i) : SV_Target { return saturate(tex2D(_MainTex, i.uv)); }
    ENDCG
    SubShader
    {
        Cull Off ZWrite Off ZTest Always
        Pass { CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment equi
            ENDCG }
        Pass { CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment flip
            ENDCG }
        Pass { CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment flipGamma
            ENDCG }
        Pass { CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment gamma
            ENDCG }
        Pass { CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment clampColor
            ENDCG }
    }
}
