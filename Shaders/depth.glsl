@VERTEX
#version 430
layout(location = 0) in vec3 in_position;
layout(location = 3) in vec4 in_weight;
layout(location = 4) in vec4 in_joint;

// The same locations as deferred_pass1, whose items this shader draws as an override.
layout(location = 0) uniform mat4 modelview_matrix;
layout(location = 1) uniform mat4 projection_matrix;
layout(location = 2) uniform mat4 u_joint_matrix[16];

void main()
{
    mat4 skin = mat4(1.0);
    if (in_weight.x > 0.0)
        skin = in_weight.x * u_joint_matrix[int(in_joint.x)] + in_weight.y * u_joint_matrix[int(in_joint.y)]
             + in_weight.z * u_joint_matrix[int(in_joint.z)] + in_weight.w * u_joint_matrix[int(in_joint.w)];
    gl_Position = projection_matrix * modelview_matrix * skin * vec4(in_position, 1.0);
}

@FRAGMENT
#version 430
void main()
{
}
