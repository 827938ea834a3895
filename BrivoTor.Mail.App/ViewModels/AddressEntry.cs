using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.ViewModels
{
    /// <summary>A single address in the compose window, which reports when its text changes.</summary>
    public sealed partial class AddressEntry : ObservableObject
    {
        //  ­­­––––––––––––––––––––––  ­­­––––––––––––––––––––––
        #region | Storage |

        private readonly Action changed;

        #endregion
        //  ­­­––––––––––––––––––––––  ­­­––––––––––––––––––––––
        #region | Constructors |

        /// <summary>Initializes a new instance of the <see cref="AddressEntry"/> class.</summary>
        /// <param name="changed">A callback invoked whenever the text changes.</param>
        public AddressEntry(Action changed)
        {
            // This must not be null, because it is invoked without a check on every text change.
            this.changed = changed;
            // Assigning the field rather than Text skips the generated setter, so the callback
            // isn't raised during construction. Text also starts non-null, which IsInvalid relies
            // on when it calls Trim.
            this.text = "";
        }

        #endregion
        //  ­­­––––––––––––––––––––––  ­­­––––––––––––––––––––––
        #region | Properties |

        /// <summary>Gets or sets the address text.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsInvalid))]
        private string text;

        /// <summary>Gets a value indicating whether the text is non-empty but not a valid address.</summary>
        public bool IsInvalid => Text.Trim().Length > 0 && Address == null;

        /// <summary>Gets the validated address, or <see langword="null"/> if the text isn't a valid email address.</summary>
        public string Address => AddressTokens.SingleAddress(Text);

        #endregion
        //  ­­­––––––––––––––––––––––  ­­­––––––––––––––––––––––
        #region | Methods |

        /// <summary>Invokes the changed callback on a text change.</summary>
        /// <param name="value">The new address text.</param>
        partial void OnTextChanged(string value)
        {
            // The generated setter only calls this when the new value differs from the old one, so
            // assigning the same text raises no callback.
            changed();
        }

        #endregion
    }
}
