/*
 * Bit units use powers of 1000 and byte units use powers of 1024, so Megabit is 1,000,000 while
 * Megabyte is 1,048,576.
 */
namespace CA.Core
{
    public static class DataSize
    {
        public const long Kilobit = 1000;
        public const long Megabit = Kilobit * 1000;
        public const long Gigabit = Megabit * 1000;
        public const long Terabit = Gigabit * 1000;

        public const long Kilobyte = 1024;
        public const long Megabyte = Kilobyte * 1024;
        public const long Gigabyte = Megabyte * 1024;
        public const long Terabyte = Gigabyte * 1024;
    }
}
