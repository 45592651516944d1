/*
 * Item kinds, numbered 0 to 12 explicitly and from 13 onward implicitly; the upper-case names and
 * the Jump_ names are second names for earlier values.
 */
namespace DataModel
{
    public enum ItemType
    {
        StartPoint = 0,
        EndPoint = 1,
        Ice = 2,
        Lava = 3,
        Zombie = 4,
        SingleJump = 5,
        InfiniteJump = 6,
        Portal = 7,
        Player = 8,
        Grass = 9,
        Brick = 10,
        Stone = 11,
        Wood = 12,
        /// <summary>
        /// Takes 13, one past Wood, and the names after it count up from there.
        /// </summary>
        CheckpointLevel,
        CameraWaypoints,
        DESIGN_BUTTON,
        DESIGN_BILLBOARD,
        DESIGN_AVATAR,
        DESIGN_CHECKPOINT,
        DESIGN_DESIGN,
        DESIGN_CAMERA_POSITION,
        DESIGN_CAMERA_TARGET,
        DESIGN_QUIZ,
        DESIGN_TIMER,
        /// <summary>
        /// These add no values; ToString on such a value may return either of its names.
        /// </summary>
        BLOCK_START_POINT = StartPoint,
        BLOCK_END_POINT = EndPoint,
        ZOMBIE = Zombie,
        JUMP_SINGLE = SingleJump,
        JUMP_INFINITE = InfiniteJump,
        Jump_Plus_1 = SingleJump,
        Jump_Infinity = InfiniteJump
    }
}
