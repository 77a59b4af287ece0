// Stand-in for the MediaPipeNet library, which no registry serves: only the members the application calls.
namespace MediaPipeNet.Core { }
namespace MediaPipeNet.Foundation { }
namespace MediaPipeNet.Imaging { }
namespace MediaPipeNet.Inference { }
namespace MediaPipeNet.Tasks { }
namespace MediaPipeNet.Tasks.Vision { }
namespace MediaPipeNet.Tasks.Vision.Core { }
namespace MediaPipeNet.Tasks.Vision.FaceDetector { }
namespace MediaPipeNet.Tasks.Vision.HandLandmarker { }
namespace MediaPipeNet.Tasks.Vision.PoseLandmarker { }
