// ElroNix status light. One full-target quad (6 vertices, no vertex buffer); the pixel stage
// draws a capsule of light whose colour, glow and flow follow the FutureLightSample values that
// FutureLightRenderer writes into the constant buffer (28 floats, 7 registers, in this order).
// Output is premultiplied BGRA.

cbuffer FutureLight : register(b0)
{
    float targetWidth, targetHeight, phase, amp;       // c0
    float sat, tintMix, bright, cool;                  // c1 (bright already dimmed by the wordmark)
    float connect, presentWidth, presentHeight, neutral; // c2
    float3 tint; float shell;                       // c3 (shell: neutral base under the wordmark)
    float2 fraction; float gain, spare0;               // c4
    float weave, peakA, peakB, violetCyan;             // c5
    float redBlue, spare1, spare2, spare3;             // c6
};

static const float2 corners[6] = { float2(0, 0), float2(1, 0), float2(0, 1), float2(0, 1), float2(1, 0), float2(1, 1) };

float4 futureLightVertex(uint id : SV_VertexID) : SV_Position
{
    float2 corner = corners[id];
    return float4(corner.x * 2.0 - 1.0, 1.0 - corner.y * 2.0, 0.0, 1.0);
}

float4 futureLightFragment(float4 position : SV_Position) : SV_Target
{
    // Pixel centre in presentation pixels (the light's own origin, sub-pixel offset removed).
    float2 p = position.xy - fraction;
    float2 size = max(float2(presentWidth, presentHeight), float2(1.0, 1.0));
    float2 uv = p / size;
    // Capsule distance: 0 on the centre line, 1 on the rim.
    float radius = size.y * 0.5;
    float halfLength = max(size.x * 0.5 - radius, 0.0);
    float2 q = float2(max(abs(p.x - size.x * 0.5) - halfLength, 0.0), p.y - radius) / radius;
    float d = length(q);
    float edge = 1.5 / radius;
    float shape = 1.0 - smoothstep(1.0 - edge, 1.0, d);

    float pulse = max(abs(peakA), abs(peakB)); // PeakB bumps are negative
    float activity = saturate(amp * 0.55 + weave * 0.25 + pulse * 0.6);
    float t = phase * 6.2831853;
    float flow = 0.5 + 0.5 * sin(uv.x * 9.0 - t + sin(uv.y * 6.2831853 + t * 0.5) * (0.4 + amp));
    float core = exp(-d * d * (2.6 - 1.4 * activity));
    float glow = core * (0.55 + 0.45 * flow * saturate(amp + 0.2));
    float highGate=smoothstep(.18,.62,activity);
    float spark = highGate * pow(flow, 6.0) * (0.35 + pulse + 0.3 * weave) * core;

    float3 rainbow = 0.5 + 0.5 * cos(6.2831853 * (uv.x * 0.8 + phase * 0.15 + float3(0.0, 0.33, 0.67)));
    float3 colour = lerp(float3(0.62, 0.72, 1.0), rainbow, sat);
    colour = lerp(colour, float3(0.30, 0.72, 1.0), cool * 0.6);
    colour = lerp(colour, lerp(float3(0.58, 0.36, 1.0), float3(0.25, 0.92, 1.0), flow), violetCyan * 0.5);
    colour = lerp(colour, lerp(float3(1.0, 0.30, 0.36), float3(0.30, 0.45, 1.0), flow), redBlue * 0.5);
    colour = lerp(colour, tint, tintMix);
    colour = lerp(colour, float3(0.80, 0.83, 0.88), neutral);

    // Connecting: a bright band that sweeps along the capsule.
    float sweep = (frac(uv.x - phase * 0.5) - 0.5) * 6.0;
    float band = connect * exp(-sweep * sweep) * core;
    float light = saturate((glow + spark) * bright * gain + band);
    float3 rgb = saturate(colour * light + band * 0.4);
    float alpha = shape * saturate(max(light, max(rgb.r, max(rgb.g, rgb.b))) + shell * 0.35);
    float3 base = float3(0.16, 0.19, 0.24) * shell * 0.35;
    return float4(saturate(rgb + base) * alpha, alpha);
}
