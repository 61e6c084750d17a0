layout(location = 0) in vec2 vUv;
layout(location = 1) in vec4 vColour;
layout(location = 2) in vec3 vNormal;
layout(location = 3) in float vDistance;
