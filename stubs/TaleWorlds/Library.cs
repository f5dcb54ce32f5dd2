// Plain stand-in for the game's TaleWorlds.Library assembly: only the members that Don't Stop Me Now uses,
// so that the mod builds and runs without Mount & Blade II: Bannerlord. It is not the game's code.
using System;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x;
        public float y;

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vec2 operator -(Vec2 a, Vec2 b)
        {
            return new Vec2(a.x - b.x, a.y - b.y);
        }

        public void Normalize()
        {
            float length = (float)Math.Sqrt(DotProduct(this, this));
            if (length > 0f)
            {
                x /= length;
                y /= length;
            }
        }

        public static float DotProduct(Vec2 a, Vec2 b)
        {
            return a.x * b.x + a.y * b.y;
        }
    }

    public struct Vec3
    {
        public float x;
        public float y;
        public float z;

        public Vec3(float x, float y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vec2 AsVec2 => new Vec2(x, y);

        public float Length => (float)Math.Sqrt(DotProduct(this, this));

        public static Vec3 operator -(Vec3 a, Vec3 b)
        {
            return new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vec3 operator *(Vec3 a, float b)
        {
            return new Vec3(a.x * b, a.y * b, a.z * b);
        }

        public Vec3 ProjectOnUnitVector(Vec3 unit)
        {
            return unit * DotProduct(this, unit);
        }

        public static float DotProduct(Vec3 a, Vec3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }
    }

    public struct Mat3
    {
        //The facing
        public Vec3 f;
    }

    public struct MatrixFrame
    {
        public Mat3 rotation;
    }

    public class InformationMessage
    {
        public InformationMessage(string information)
        {
            Information = information;
        }

        public string Information { get; }
    }

    public static class InformationManager
    {
        //Stands for the chat box: each message is a line on standard output.
        public static void DisplayMessage(InformationMessage message)
        {
            Console.WriteLine(message.Information);
        }
    }
}
