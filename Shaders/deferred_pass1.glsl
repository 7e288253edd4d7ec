@VERTEX
#version 430
// Attribute order as VAO adds them for a skinned mesh; a cube has only the first two.
layout(location = 0) in vec3 in_position;
layout(location = 1) in vec3 in_normal;
layout(location = 2) in vec2 in_texCoord0;
layout(location = 3) in vec4 in_weight;
layout(location = 4) in vec4 in_joint;

// Explicit locations: the depth shader, used as an override, shares them.
layout(location = 0) uniform mat4 modelview_matrix;
layout(location = 1) uniform mat4 projection_matrix;
layout(location = 2) uniform mat4 u_joint_matrix[16];

out vec3 normal;
out vec3 position;
out vec2 texCoord;

void main()
{
    // A mesh without WEIGHT reads the default (0, 0, 0, 1); skinned data puts its largest weight first.
    mat4 skin = mat4(1.0);
    if (in_weight.x > 0.0)
        skin = in_weight.x * u_joint_matrix[int(in_joint.x)] + in_weight.y * u_joint_matrix[int(in_joint.y)]
             + in_weight.z * u_joint_matrix[int(in_joint.z)] + in_weight.w * u_joint_matrix[int(in_joint.w)];
    vec4 viewPosition = modelview_matrix * skin * vec4(in_position, 1.0);
    normal = mat3(modelview_matrix) * mat3(skin) * in_normal;
    position = viewPosition.xyz;
    texCoord = in_texCoord0;
    gl_Position = projection_matrix * viewPosition;
}

@FRAGMENT
#version 430
in vec3 normal;
in vec3 position;
in vec2 texCoord;

uniform sampler2D texDiffuse;

layout(location = 0) out vec4 outColor;
layout(location = 1) out vec4 outNormal;
layout(location = 2) out vec4 outPosition;
layout(location = 3) out float outDepth;

void main()
{
    outColor = texture(texDiffuse, texCoord);
    outNormal = vec4(normalize(normal), 0.0);
    outPosition = vec4(position, 1.0);
    outDepth = -position.z;
}
