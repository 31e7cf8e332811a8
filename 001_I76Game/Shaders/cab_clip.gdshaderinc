// Blank placeholder: included by generated shaders (WreckFire); the clip code is not part of this tree.
