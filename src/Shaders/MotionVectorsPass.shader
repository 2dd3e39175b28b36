// The camera's motion vectors in R and G, scaled by _Amplitude.
Shader "Hidden/prinevia/MotionVectorsPass"
{
    Properties
    {
        _MainTex ("Source", 2D) = "white" {}
        _Amplitude ("Amplitude", Float) = 1
    }
    SubShader
    {
        Cull Off ZWrite Off ZTest Always
        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #include "UnityCG.cginc"
            sampler2D_half _CameraMotionVectorsTexture;
            float _Amplitude;

            float4 frag(v2f_img i) : SV_Target
            {
                return float4(tex2D(_CameraMotionVectorsTexture, i.uv).rg * _Amplitude, 0, 1);
            }
            ENDCG
        }
    }
}
