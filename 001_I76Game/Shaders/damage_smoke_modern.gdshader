// Blank placeholder: the art and shader code are not part of this tree.
shader_type spatial;
