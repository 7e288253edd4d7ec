@VERTEX
#version 430
layout(location = 0) in vec3 in_position;
layout(location = 2) in vec2 in_texCoord0;

uniform mat4 modelview_matrix;
uniform mat4 projection_matrix;

out vec2 texCoord;

void main()
{
    texCoord = in_texCoord0;
    gl_Position = projection_matrix * modelview_matrix * vec4(in_position, 1.0);
}

@FRAGMENT
#version 430
in vec2 texCoord;

uniform sampler2D texColor;
uniform sampler2D texNormal;
uniform sampler2D texPosition;
uniform sampler2D texDepth;
uniform sampler2D texSsaoNoise;
uniform vec3 ssaoSamples[64];
uniform mat4 ssaoProjection;

out vec4 fragColor;

const float radius = 0.5;

void main()
{
    // Nothing was drawn where the linear depth is still cleared to 0.
    if (texture(texDepth, texCoord).r <= 0.0) {
        fragColor = vec4(0.1, 0.12, 0.16, 1.0);
        return;
    }
    vec3 position = texture(texPosition, texCoord).xyz;
    vec3 normal = normalize(texture(texNormal, texCoord).xyz);

    // The kernel's hemisphere turned to the normal, with a random twist tiled every 4 pixels.
    vec3 random = texture(texSsaoNoise, texCoord * vec2(textureSize(texColor, 0)) / 4.0).xyz;
    vec3 tangent = normalize(random - normal * dot(random, normal));
    mat3 tbn = mat3(tangent, cross(normal, tangent), normal);
    float occlusion = 0.0;
    for (int i = 0; i < 64; i++) {
        vec3 samplePosition = position + tbn * ssaoSamples[i] * radius;
        vec4 screen = ssaoProjection * vec4(samplePosition, 1.0);
        vec2 sampleCoord = screen.xy / screen.w * 0.5 + 0.5;
        float sceneZ = texture(texPosition, sampleCoord).z;
        // Only geometry within the radius occludes, and only geometry in front of the sample.
        float range = smoothstep(0.0, 1.0, radius / abs(position.z - sceneZ));
        occlusion += (sceneZ >= samplePosition.z + 0.025 && texture(texDepth, sampleCoord).r > 0.0 ? 1.0 : 0.0) * range;
    }
    float ambientOcclusion = 1.0 - occlusion / 64.0;

    // A light above and behind the viewer, in view space.
    vec3 light = normalize(vec3(0.3, 0.8, 0.6));
    float diffuse = max(dot(normal, light), 0.0);
    vec3 color = texture(texColor, texCoord).rgb;
    fragColor = vec4(color * (0.35 + 0.65 * diffuse) * ambientOcclusion, 1.0);
}
