namespace Sellaren.Cabinet;

/// A rendering callback: fills the buffer with the next block of mono samples.
///
/// A named delegate rather than a Func, for native/wasm interop.
public delegate int ReadAudioDelegate(Span<short> buffer);
