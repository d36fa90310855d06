// Replacement for the utility library PWUtil5: debug tracing through System.Diagnostics.Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;

using PWID.Interfaces;

namespace PWUtil5
{
    public enum TraceClasses
    {
        Errors,
        Result
    }

    /// <summary>
    /// Writes trace lines to System.Diagnostics.Trace. Method entry and exit are traced only for
    /// types registered with AddDescriptorType.
    /// </summary>
    public static class PWDebug
    {
        private static Dictionary<Type, string> m_DescriptorTypes = new Dictionary<Type, string>();

        public static void AddDescriptorType(Type type, string text)
        {
            lock (m_DescriptorTypes)
            {
                m_DescriptorTypes[type] = text;
            }
        }

        public static void TraceIn()
        {
            TraceMethod("->");
        }

        public static void TraceOut()
        {
            TraceMethod("<-");
        }

        public static void TraceFdtIn(string text, IQuaneVelProjectNode node)
        {
            Write("FDT-> " + text + NodeText(node));
        }

        public static void TraceFdtOut(string text, IQuaneVelProjectNode node)
        {
            Write("FDT<- " + text + NodeText(node));
        }

        /// <summary>level 0 is information, 1 an error or warning.</summary>
        public static void ShowData(int level, string text)
        {
            Write((level == 0 ? "Info: " : "Error: ") + text);
        }

        public static void ShowData(TraceClasses traceclass, string text)
        {
            Write(traceclass.ToString() + ": " + text);
        }

        public static void ShowData(object sender, IQuaneVelProjectNode node, int level, string text)
        {
            ShowData(level, text + NodeText(node));
        }

        public static void ShowData(IQuaneVelProjectNode node, TraceClasses traceclass, string text)
        {
            ShowData(traceclass, text + NodeText(node));
        }

        public static void ShowException(Exception exception)
        {
            Write("Exception: " + exception);
        }

        public static void ShowException(Exception exception, string text)
        {
            Write("Exception: " + text + " " + exception);
        }

        private static void TraceMethod(string direction)
        {
            System.Reflection.MethodBase method = new StackFrame(2).GetMethod();
            string text = null;
            if (method != null)
            {
                lock (m_DescriptorTypes)
                {
                    m_DescriptorTypes.TryGetValue(method.DeclaringType, out text);
                }
            }
            if (text != null)
            {
                Write(direction + " " + text + method.DeclaringType.Name + "." + method.Name);
            }
        }

        private static string NodeText(IQuaneVelProjectNode node)
        {
            return node == null ? "" : " [" + node.Caption + "]";
        }

        private static void Write(string text)
        {
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }
    }
}
