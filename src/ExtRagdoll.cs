using FarseerPhysics.Dynamics;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// The physics parts of an avatar ragdoll: the torso body, the head, and the fixtures of
    /// each limb.
    /// </summary>
    class ExtRagdoll
    {
        public Body Body;
        public Fixture _head;
        public Fixture[] _upperRightArm, _lowerRightArm, _rightHand;
        public Fixture[] _upperLeftArm, _lowerLeftArm, _leftHand;
        public Fixture[] _upperRightLeg, _lowerRightLeg;
        public Fixture[] _upperLeftLeg, _lowerLeftLeg;
    }
}
