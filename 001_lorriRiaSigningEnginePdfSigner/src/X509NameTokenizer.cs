using System;
using System.Text;

namespace lorriRia.SigningEngine.PdfSigner
{
    /// <summary>
    /// class for breaking up an Oid into it's component tokens, ala
    /// java.util.StringTokenizer. We need this class as some of the
    /// lightweight Java environment don't support classes like
    /// StringTokenizer.
    /// </summary>
    internal class X509NameTokenizer
    {
        private string oid;
        private int index;
        private StringBuilder buf = new StringBuilder();

        /// <summary>
        /// Constructor
        /// </summary>
        public X509NameTokenizer(string oid)
        {
            this.oid = oid;
            // Starting at -1 makes the first scan begin at character 0. An empty string still
            // yields one empty token.
            this.index = -1;
        }

        /// <summary>
        /// Check to see if there are more tokens available.
        /// </summary>
        /// <returns></returns>
        public bool HasMoreTokens()
        {
            return (index != oid.Length);
        }

        /// <summary>
        /// Get the next token or null if there are no more tokens.
        /// </summary>
        /// <returns></returns>
        public string NextToken()
        {
            if (index == oid.Length)
            {
                return null;
            }

            int end = index + 1;
            bool quoted = false;
            bool escaped = false;

            buf.Length = 0;

            for (; end != oid.Length; end++)
            {
                char ch = oid[end];
                if (ch == '\"')
                {
                    if (!escaped)
                    {
                        // Unescaped quotes toggle quoting and are dropped, and commas inside
                        // quotes stay in the token.
                        quoted = !quoted;
                    }
                    else
                    {
                        buf.Append(ch);
                    }
                    escaped = false;
                }
                else
                {
                    if (escaped || quoted)
                    {
                        buf.Append(ch);
                        escaped = false;
                    }
                    else if (ch == '\\')
                    {
                        escaped = true;
                    }
                    else if (ch == ',')
                    {
                        // index stops on the comma, so the next call resumes just after it. A
                        // trailing comma yields a final empty token.
                        break;
                    }
                    else
                    {
                        buf.Append(ch);
                    }
                }
            }

            index = end;
            // Trim also removes spaces at either end that were inside quotes.
            return buf.ToString().Trim();
        }
    }
}
