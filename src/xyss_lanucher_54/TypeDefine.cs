/*
 * Holds the game zip package version the launcher requires.
 */
namespace xyss_lanucher_54
{
    public class TypeDefine
    {
        //启动器需要的游戏压缩包版本号
        public const int zip_version = 1;
    }
}
