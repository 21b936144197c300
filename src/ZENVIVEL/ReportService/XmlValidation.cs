/*
 * Validates an XML file against one XSD schema and keeps every error found, each with the line and
 * column of the XML reader at that moment. Validate reads the schema, wraps the XML reader in a
 * schema-validating reader and reads to the end; schema and document errors both go to
 * ValidationEventHandler, which stores them in the nested error collection. The collection is a
 * growable array, appended to and enumerated in insertion order, whose entries are
 * XmlValidationError objects holding position and message. Errors from repeated Validate calls
 * accumulate, since nothing here clears the collection.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.IO;


namespace ZENVIVEL.ReportService
{
    public class XmlValidation
    {
        /// <summary>
        /// Kept as a field because ValidationEventHandler reads its current line and column; each
        /// Validate call replaces it.
        /// </summary>
        private XmlTextReader xmlTextReader;
		
        internal XmlValidationErrorCollection ErrorCollection
        {
            get
            {
                return(errorValCollection);
            }
        }

        private XmlValidationErrorCollection errorValCollection = new XmlValidationErrorCollection();


        //Class Constructor
        public XmlValidation()
        {

        }

        public void Validate(string sXmlFile, string sXsdFile)
        {

            // Assigned before the schema is read, since the handler given to XmlSchema.Read reads
            // this reader's position; errors in the schema therefore carry the XML reader's
            // position before any read, not a place in the XSD.
            xmlTextReader = new XmlTextReader(sXmlFile);
            xmlTextReader.XmlResolver = null;

            StreamReader streamReader = new StreamReader(sXsdFile);

            XmlSchema xs = XmlSchema.Read(streamReader, new ValidationEventHandler(ValidationEventHandler));
            streamReader.Close();

            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();

            xmlReaderSettings.ValidationType = ValidationType.Schema;
            xmlReaderSettings.Schemas.Add(xs);
            // With a handler attached, validation errors are reported to it instead of thrown, so
            // the loop reads to the end; malformed XML still throws.
            xmlReaderSettings.ValidationEventHandler += new ValidationEventHandler(ValidationEventHandler);

            XmlReader xmlReader = XmlReader.Create(xmlTextReader, xmlReaderSettings);

            try
            {
                // The empty loop only drives the reader; each Read validates the node it moves to.
                while (xmlReader.Read())
                {
                }
            }
            finally
            {
                // Both readers are closed even when reading throws.
                xmlReader.Close();
                xmlTextReader.Close();
            }


        }
        
        public void ValidationEventHandler(object sender, ValidationEventArgs args)
        {
            // Position comes from the inner XmlTextReader, not from args, so it is where that
            // reader stands when the event fires.
            int iLine = xmlTextReader.LineNumber;
            int iColumn = xmlTextReader.LinePosition;

            ErrorCollection.AddXmlValidationError(iLine, iColumn, args.Message);
        }


        /// <summary>
        /// Append-only array collection: items sit at indexes 0 to size-1, tail is the next free
        /// slot modulo capacity, and tail wraps to 0 only when the array is exactly full, just
        /// before the next add grows it.
        /// </summary>
        public class XmlValidationErrorCollection : ICollection
        {
            private XmlValidationError[] validationErrorArray;
            private int size;
            private int tail;
            private readonly int minGrow = 4;

            //Class Constructor
            public XmlValidationErrorCollection()
            {
                validationErrorArray = new XmlValidationError[16];
                tail = 0;
                size = 0;
            }

            /// <summary> ICollection Interface Implementation </summary>
            public void CopyTo(Array array, int index)
            {
                // Always throws, so code that needs the items must enumerate them.
                throw new Exception("This method is not supported in this implementation");
            }

            /// <summary> ICollection Interface Implementation </summary>
            public virtual int Count
            {
                get
                {
                    return size;
                }
            }
            /// <summary>ICollection Interface Implementation </summary>
            public object SyncRoot
            {
                get
                {
                    return this;
                }
            }

            /// <summary> ICollection Interface Implementation </summary>
            public bool IsSynchronized
            {
                get
                {
                    return false;
                }
            }

            /// <summary> IEnumerable Interface Implementation </summary>
            public virtual IEnumerator GetEnumerator()
            {
                return new XmlValidationErrorEnumerator(this);
            }

            /// <summary> Add an validation error to the Error Collection </summary>
            public virtual bool AddXmlValidationError(int iLine, int iColumn, string strErrorMsg)
            {
                XmlValidationError error = new XmlValidationError(iLine, iColumn, strErrorMsg);
                // Growth happens before the store: the 16th add leaves tail 0 and size 16, so the
                // 17th add grows to max(32, 20) = 32, copies the 16 items, sets tail to 16 and
                // stores there.
                if (size == validationErrorArray.Length)
                {
                    int newCapacity = validationErrorArray.Length * 2;
                    if (newCapacity < validationErrorArray.Length + minGrow)
                    {
                        newCapacity = validationErrorArray.Length + minGrow;
                    }
                    SetCapacity(newCapacity);
                }

                validationErrorArray[tail] = error;
                tail = (tail + 1) % validationErrorArray.Length;
                size++;

                return false;
            }

            /// <summary>Clear the Error Collection </summary>
            public void Clear()
            {
                // A tail of 0 means the array is empty or exactly full, so the whole array is
                // cleared; otherwise items occupy only indexes 0 to size-1.
                if (tail > 0)
                {
                    Array.Clear(validationErrorArray, 0, size);
                }
                else
                {
                    Array.Clear(validationErrorArray, 0, validationErrorArray.Length);
                    Array.Clear(validationErrorArray, 0, tail);
                }
                tail = 0;
                size = 0;
            }
            
            /// <summary>Set Capacity of the XmlValidationErrorCollection</summary>
            private void SetCapacity(int argCapacity)
            {
                XmlValidationError[] newItems = new XmlValidationError[argCapacity];
                if (size > 0)
                {
                    // With tail above 0 the items are the first size slots; with tail 0 and size
                    // above 0 the array is full and copied whole, and the second copy of tail
                    // items copies nothing. The new tail is size, the first free slot.
                    if (tail > 0)
                    {
                        Array.Copy(validationErrorArray, 0, newItems, 0, size);
                    }
                    else
                    {
                        Array.Copy(validationErrorArray, 0, newItems, 0, validationErrorArray.Length);
                        Array.Copy(validationErrorArray, 0, newItems, validationErrorArray.Length, tail);
                    }
                }
                validationErrorArray = newItems;
                tail = size;
            }

            /// <summary>
            /// The index is taken modulo the capacity, so any non-negative index stays in range.
            /// </summary>
            internal Object GetElement(int i)
            {
                return (validationErrorArray[i % validationErrorArray.Length]);
            }

            /// <summary>
            /// Uses the collection's backing array in currentElement as a sentinel for "not
            /// positioned", and index -1 for "no further items".
            /// </summary>
            public class XmlValidationErrorEnumerator : IEnumerator
            {
                private XmlValidationErrorCollection errorCollection;
                private int index;
                Object currentElement;

                internal XmlValidationErrorEnumerator(XmlValidationErrorCollection ec)
                {
                    errorCollection = ec;
                    index = 0;
                    currentElement = errorCollection.validationErrorArray;
                    if (errorCollection.size == 0)
                    {
                        index = -1;
                    }
                }

                /// <summary>
                /// Returns items 0 to size-1 in order; after the last one index becomes -1, so the
                /// next call restores the sentinel and returns false.
                /// </summary>
                public virtual bool MoveNext()
                {
                    if (index < 0)
                    {
                        currentElement = errorCollection.validationErrorArray;
                        return (false);
                    }
                    currentElement = errorCollection.GetElement(index++);
                    if (index == errorCollection.size)
                    {
                        index = -1;
                    }
                    return (true);
                }
                public virtual void Reset()
                {
                    if (errorCollection.size == 0)
                    {
                        index = -1;
                    }
                    else
                    {
                        index = 0;
                    }

                    currentElement = errorCollection.validationErrorArray;
                }

                public virtual Object Current
                {
                    get
                    {
                        // Throws before the first MoveNext, after Reset, and once MoveNext has
                        // returned false; both branches throw the same exception type.
                        if (currentElement == errorCollection.validationErrorArray)
                        {
                            if (index == 0)
                            {
                                throw new InvalidOperationException("Invalid Operation");
                            }
                            else
                            {
                                throw new InvalidOperationException("Invalid operation");
                            }

                        }
                        return (currentElement);
                    }
                }

            }
        }

        public class XmlValidationError
        {
            private string errorMessage;
            private int line;
            private int column;

            public XmlValidationError(int iLine, int iColumn, string ErrorMsg)
            {
                errorMessage = ErrorMsg;
                line = iLine;
                column = iColumn;
            }
            
            public string Error
            {
                get
                {
                    return errorMessage;
                }
                set
                {
                    errorMessage = value;
                }
            }

            public int Line
            {
                get
                {
                    return line;
                }
                set
                {
                    line = value;
                }
            }

            public int Column
            {
                get
                {
                    return column;
                }
                set
                {
                    column = value;
                }
            }

            public override string ToString()
            {
                return "(" + line + ", " + column + ")" + errorMessage;
            }
        }
    }
}
